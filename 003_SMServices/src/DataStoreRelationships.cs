using System.Data.Metadata.Edm;
using System.Data.Objects.DataClasses;
using SMServices;

// The relationships of the Entity Framework model (Model/DataModel.csdl) that the navigation
// properties of DataStoreEntities.Designer.cs name.
[assembly: EdmSchema]
[assembly: EdmRelationship("DataStoreModel", "FK_SensorAllocation_0_0", "Subject", RelationshipMultiplicity.ZeroOrOne, typeof(Subject), "SensorAllocation", RelationshipMultiplicity.Many, typeof(SensorAllocation), true)]
[assembly: EdmRelationship("DataStoreModel", "FK_SubjectAttribute_0_0", "Subject", RelationshipMultiplicity.ZeroOrOne, typeof(Subject), "SubjectAttribute", RelationshipMultiplicity.Many, typeof(SubjectAttribute), true)]
