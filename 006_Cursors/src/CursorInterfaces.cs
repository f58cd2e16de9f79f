namespace Cursors
{
    interface IItemSequence<T> : ICursorSource
    {
        /// <summary>
        /// Typed counterpart of OpenCursor, whose result can also be reset.
        /// </summary>
        IGenericCursor<T> GetEnumerator();
    }
    interface ICursorSource
    {
        ICursor OpenCursor();
    }
    interface IGenericCursor<T> : ICursor, IResettable
    {
        /// <summary>
        /// Hides the object-returning Current from ICursor, so an implementing class must supply
        /// both the typed and the untyped version.
        /// </summary>
        new T Current();
    }
    interface ICursor
    {
        void Dispose();
        object Current();
        bool MoveNext();
    }
    interface IResettable
    {
        void Reset();
    }
}
