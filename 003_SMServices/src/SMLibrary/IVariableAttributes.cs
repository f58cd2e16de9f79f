namespace SMLibrary
{
    /// <summary>
    /// The attributes of a subject that change over time and are kept in dated snapshots.
    /// </summary>
    public interface IVariableAttributes
    {
        float? MaxHR { get; set; }

        float? RestingHR { get; set; }

        float? WeightInKilograms { get; set; }

        float? HeightInMetres { get; set; }
    }
}
