/*
 * Subjects as a list that data contracts serialize as a collection.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SMLibrary
{
    [CollectionDataContract]
    public class SubjectInfoCollection : List<SubjectInfo>
    {
    }
}
