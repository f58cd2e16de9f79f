using System;
using System.ComponentModel;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Runtime.Serialization;
using System.Xml.Serialization;
namespace SMServices {
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    public class DataStoreEntities : ObjectContext {
        #region Constructors
        
        /// <summary>
        /// Initializes a new DataStoreEntities object using the connection string found in the 'DataStoreEntities' section of the application configuration file.
        /// </summary>
        public DataStoreEntities() : 
                base("name=DataStoreEntities", "DataStoreEntities") {
            this.ContextOptions.LazyLoadingEnabled = true;
        }
        
        /// <summary>
        /// Initialize a new DataStoreEntities object.
        /// </summary>
        public DataStoreEntities(string connectionString) : 
                base(connectionString, "DataStoreEntities") {
            this.ContextOptions.LazyLoadingEnabled = true;
        }
        
        /// <summary>
        /// Initialize a new DataStoreEntities object.
        /// </summary>
        public DataStoreEntities(EntityConnection connection) : 
                base(connection, "DataStoreEntities") {
            this.ContextOptions.LazyLoadingEnabled = true;
        }
        #endregion
        #region ObjectSet Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<SensorAllocation> SensorAllocations {
            get {
                if ((this._SensorAllocations == null)) {
                    this._SensorAllocations = base.CreateObjectSet<SensorAllocation>("SensorAllocations");
                }
                return this._SensorAllocations;
            }
        }
        private ObjectSet<SensorAllocation> _SensorAllocations;
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<Subject> Subjects {
            get {
                if ((this._Subjects == null)) {
                    this._Subjects = base.CreateObjectSet<Subject>("Subjects");
                }
                return this._Subjects;
            }
        }
        private ObjectSet<Subject> _Subjects;
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<SubjectAttribute> SubjectAttributes {
            get {
                if ((this._SubjectAttributes == null)) {
                    this._SubjectAttributes = base.CreateObjectSet<SubjectAttribute>("SubjectAttributes");
                }
                return this._SubjectAttributes;
            }
        }
        private ObjectSet<SubjectAttribute> _SubjectAttributes;
        #endregion
        #region AddTo Methods
        
        /// <summary>
        /// Deprecated Method for adding a new object to the SensorAllocations EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToSensorAllocations(SensorAllocation sensorAllocation) {
            base.AddObject("SensorAllocations", sensorAllocation);
        }
        
        /// <summary>
        /// Deprecated Method for adding a new object to the Subjects EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToSubjects(Subject subject) {
            base.AddObject("Subjects", subject);
        }
        
        /// <summary>
        /// Deprecated Method for adding a new object to the SubjectAttributes EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToSubjectAttributes(SubjectAttribute subjectAttribute) {
            base.AddObject("SubjectAttributes", subjectAttribute);
        }
        #endregion
    }
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="DataStoreModel", Name="SensorAllocation")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class SensorAllocation : EntityObject {
        #region Factory Method
        
        /// <summary>
        /// Create a new SensorAllocation object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        public static SensorAllocation CreateSensorAllocation(long id) {
            SensorAllocation sensorAllocation = new SensorAllocation();
            sensorAllocation.Id = id;
            return sensorAllocation;
        }
        #endregion
        #region Primitive Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long Id {
            get {
                return _Id;
            }
            set {
                if ((_Id != value)) {
                    ReportPropertyChanging("Id");
                    _Id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("Id");
                }
            }
        }
        private long _Id;
        private global::System.Nullable<long> _SubRef;
        private global::System.String _SensorSerial;
        private global::System.Nullable<global::System.DateTime> _Start;
        private global::System.Nullable<global::System.DateTime> _End;
        private global::System.Nullable<long> _RowVersion;
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Nullable<long> SubRef {
            get {
                return _SubRef;
            }
            set {
                ReportPropertyChanging("SubRef");
                _SubRef = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("SubRef");
            }
        }
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String SensorSerial {
            get {
                return _SensorSerial;
            }
            set {
                ReportPropertyChanging("SensorSerial");
                _SensorSerial = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("SensorSerial");
            }
        }
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Nullable<global::System.DateTime> Start {
            get {
                return _Start;
            }
            set {
                ReportPropertyChanging("Start");
                _Start = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Start");
            }
        }
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Nullable<global::System.DateTime> End {
            get {
                return _End;
            }
            set {
                ReportPropertyChanging("End");
                _End = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("End");
            }
        }
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Nullable<long> RowVersion {
            get {
                return _RowVersion;
            }
            set {
                ReportPropertyChanging("RowVersion");
                _RowVersion = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("RowVersion");
            }
        }
        #endregion
        #region Navigation Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("DataStoreModel", "FK_SensorAllocation_0_0", "Subject")]
        public Subject Subject {
            get {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Subject>("DataStoreModel.FK_SensorAllocation_0_0", "Subject").Value;
            }
            set {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Subject>("DataStoreModel.FK_SensorAllocation_0_0", "Subject").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMemberAttribute()]
        public EntityReference<Subject> SubjectReference {
            get {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Subject>("DataStoreModel.FK_SensorAllocation_0_0", "Subject");
            }
            set {
                if ((value != null)) {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<Subject>("DataStoreModel.FK_SensorAllocation_0_0", "Subject", value);
                }
            }
        }
        #endregion
    }
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="DataStoreModel", Name="Subject")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class Subject : EntityObject {
        #region Factory Method
        
        /// <summary>
        /// Create a new Subject object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        public static Subject CreateSubject(long id) {
            Subject subject = new Subject();
            subject.Id = id;
            return subject;
        }
        #endregion
        #region Primitive Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long Id {
            get {
                return _Id;
            }
            set {
                if ((_Id != value)) {
                    ReportPropertyChanging("Id");
                    _Id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("Id");
                }
            }
        }
        private long _Id;
        private global::System.String _SubjectId;
        private global::System.String _Name;
        private global::System.Nullable<long> _RowVersion;
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String SubjectId {
            get {
                return _SubjectId;
            }
            set {
                ReportPropertyChanging("SubjectId");
                _SubjectId = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("SubjectId");
            }
        }
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String Name {
            get {
                return _Name;
            }
            set {
                ReportPropertyChanging("Name");
                _Name = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("Name");
            }
        }
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Nullable<long> RowVersion {
            get {
                return _RowVersion;
            }
            set {
                ReportPropertyChanging("RowVersion");
                _RowVersion = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("RowVersion");
            }
        }
        #endregion
        #region Navigation Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("DataStoreModel", "FK_SensorAllocation_0_0", "SensorAllocation")]
        public EntityCollection<SensorAllocation> SensorAllocations {
            get {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<SensorAllocation>("DataStoreModel.FK_SensorAllocation_0_0", "SensorAllocation");
            }
            set {
                if ((value != null)) {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<SensorAllocation>("DataStoreModel.FK_SensorAllocation_0_0", "SensorAllocation", value);
                }
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("DataStoreModel", "FK_SubjectAttribute_0_0", "SubjectAttribute")]
        public EntityCollection<SubjectAttribute> SubjectAttributes {
            get {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<SubjectAttribute>("DataStoreModel.FK_SubjectAttribute_0_0", "SubjectAttribute");
            }
            set {
                if ((value != null)) {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<SubjectAttribute>("DataStoreModel.FK_SubjectAttribute_0_0", "SubjectAttribute", value);
                }
            }
        }
        #endregion
    }
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="DataStoreModel", Name="SubjectAttribute")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class SubjectAttribute : EntityObject {
        #region Factory Method
        
        /// <summary>
        /// Create a new SubjectAttribute object.
        /// </summary>
        /// <param name="id">Initial value of the Id property.</param>
        public static SubjectAttribute CreateSubjectAttribute(long id) {
            SubjectAttribute subjectAttribute = new SubjectAttribute();
            subjectAttribute.Id = id;
            return subjectAttribute;
        }
        #endregion
        #region Primitive Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long Id {
            get {
                return _Id;
            }
            set {
                if ((_Id != value)) {
                    ReportPropertyChanging("Id");
                    _Id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("Id");
                }
            }
        }
        private long _Id;
        private global::System.Nullable<long> _SubRef;
        private global::System.String _Key;
        private global::System.String _Value;
        private global::System.Nullable<global::System.DateTime> _SnapshotDate;
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Nullable<long> SubRef {
            get {
                return _SubRef;
            }
            set {
                ReportPropertyChanging("SubRef");
                _SubRef = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("SubRef");
            }
        }
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String Key {
            get {
                return _Key;
            }
            set {
                ReportPropertyChanging("Key");
                _Key = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("Key");
            }
        }
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String Value {
            get {
                return _Value;
            }
            set {
                ReportPropertyChanging("Value");
                _Value = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("Value");
            }
        }
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Nullable<global::System.DateTime> SnapshotDate {
            get {
                return _SnapshotDate;
            }
            set {
                ReportPropertyChanging("SnapshotDate");
                _SnapshotDate = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("SnapshotDate");
            }
        }
        #endregion
        #region Navigation Properties
        
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("DataStoreModel", "FK_SubjectAttribute_0_0", "Subject")]
        public Subject Subject {
            get {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Subject>("DataStoreModel.FK_SubjectAttribute_0_0", "Subject").Value;
            }
            set {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Subject>("DataStoreModel.FK_SubjectAttribute_0_0", "Subject").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMemberAttribute()]
        public EntityReference<Subject> SubjectReference {
            get {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Subject>("DataStoreModel.FK_SubjectAttribute_0_0", "Subject");
            }
            set {
                if ((value != null)) {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<Subject>("DataStoreModel.FK_SubjectAttribute_0_0", "Subject", value);
                }
            }
        }
        #endregion
    }
}
