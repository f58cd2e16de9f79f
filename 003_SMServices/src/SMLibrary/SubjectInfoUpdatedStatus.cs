/*
 * Poll outcomes are bit flags, so one value can combine several; for example, Created and Deleted
 * together give 2 | 8 = 10.
 */
using System;
using System.Runtime.Serialization;

namespace SMLibrary
{
    /// <summary>
    /// What a change poll found.
    /// </summary>
    [Flags]
    [DataContract]
    public enum SubjectInfoUpdatedStatus
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Init = 1,
        [EnumMember]
        Created = 2,
        [EnumMember]
        Updated = 4,
        [EnumMember]
        Deleted = 8
    }
}
