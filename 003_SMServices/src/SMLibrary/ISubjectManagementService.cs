/*
 * Declares a WCF web HTTP contract. Each braced template variable binds by name to the string
 * parameter of that name, so ids, keys and times all arrive as text that the implementing service
 * must parse. The one parameter that no template binds, subjectInfo, is read from the request body
 * in the operation's RequestFormat. Every operation has an XML form and a JSON form with the same
 * parameters. The "json/" prefix keeps each pair's templates distinct, since WCF needs every
 * template and HTTP method pair in a contract to be unique.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace SMLibrary
{
    /// <summary>
    /// The Subject Management Service's REST contract. Each address is the operation's name and its
    /// parameters, in XML; the AsJson twins answer JSON under "json/". GET reads, POST creates, PUT
    /// updates and DELETE deletes; a subject travels in the body.
    /// </summary>
    [ServiceContract]
    public interface ISubjectManagementService
    {
        /// <summary>
        /// WebGet answers HTTP GET only; subjectid is the segment after GetSubject/, so
        /// json/GetSubject/42 passes "42".
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "json/GetSubject/{subjectid}", ResponseFormat = WebMessageFormat.Json)]
        SubjectInfo GetSubjectAsJson(string subjectid);

        [OperationContract]
        [WebGet(UriTemplate = "GetSubject/{subjectid}", ResponseFormat = WebMessageFormat.Xml)]
        SubjectInfo GetSubject(string subjectid);

        /// <summary>
        /// Takes no parameters; the whole collection comes back in one response.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "json/GetAllSubjects", ResponseFormat = WebMessageFormat.Json)]
        SubjectInfoCollection GetAllSubjectsAsJson();

        [OperationContract]
        [WebGet(UriTemplate = "GetAllSubjects", ResponseFormat = WebMessageFormat.Xml)]
        SubjectInfoCollection GetAllSubjects();

        /// <summary>
        /// A plain return value such as this string, or the int of GetServiceVersion, is sent as
        /// one JSON value in the json form and as one XML element in the other.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "json/GetServiceName", ResponseFormat = WebMessageFormat.Json)]
        string GetServiceNameAsJson();

        [OperationContract]
        [WebGet(UriTemplate = "GetServiceName", ResponseFormat = WebMessageFormat.Xml)]
        string GetServiceName();

        [OperationContract]
        [WebGet(UriTemplate = "json/GetServerInstanceId", ResponseFormat = WebMessageFormat.Json)]
        string GetServerInstanceIdAsJson();

        [OperationContract]
        [WebGet(UriTemplate = "GetServerInstanceId", ResponseFormat = WebMessageFormat.Xml)]
        string GetServerInstanceId();

        [OperationContract]
        [WebGet(UriTemplate = "json/GetServiceVersion", ResponseFormat = WebMessageFormat.Json)]
        int GetServiceVersionAsJson();

        [OperationContract]
        [WebGet(UriTemplate = "GetServiceVersion", ResponseFormat = WebMessageFormat.Xml)]
        int GetServiceVersion();

        /// <summary>
        /// The key is one path segment, passed on as text without parsing.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "json/GetAllUpdatedSubjects/{correlationkey}", ResponseFormat = WebMessageFormat.Json)]
        SubjectInfoUpdatedCollection GetAllUpdatedSubjectsAsJson(string correlationkey);

        [OperationContract]
        [WebGet(UriTemplate = "GetAllUpdatedSubjects/{correlationkey}", ResponseFormat = WebMessageFormat.Xml)]
        SubjectInfoUpdatedCollection GetAllUpdatedSubjects(string correlationkey);

        [OperationContract]
        [WebGet(UriTemplate = "json/GetAssociatedSubject/{sensorserialid}", ResponseFormat = WebMessageFormat.Json)]
        SubjectInfo GetAssociatedSubjectAsJson(string sensorserialid);

        [OperationContract]
        [WebGet(UriTemplate = "GetAssociatedSubject/{sensorserialid}", ResponseFormat = WebMessageFormat.Xml)]
        SubjectInfo GetAssociatedSubject(string sensorserialid);

        /// <summary>
        /// Segments bind by variable name, so GetAssociationHistory/S1/a/b gives sensorserialid
        /// "S1", startperiod "a" and endperiod "b". A time holding a slash would split into extra
        /// segments and match no template.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "json/GetAssociationHistory/{sensorserialid}/{startperiod}/{endperiod}", ResponseFormat = WebMessageFormat.Json)]
        SensorAllocationInfoCollection GetAssociationHistoryAsJson(string sensorserialid, string startperiod, string endperiod);

        [OperationContract]
        [WebGet(UriTemplate = "GetAssociationHistory/{sensorserialid}/{startperiod}/{endperiod}", ResponseFormat = WebMessageFormat.Xml)]
        SensorAllocationInfoCollection GetAssociationHistory(string sensorserialid, string startperiod, string endperiod);

        [OperationContract]
        [WebGet(UriTemplate = "json/GetAssociationHistoryForSubject/{subjectid}/{startperiod}/{endperiod}", ResponseFormat = WebMessageFormat.Json)]
        SensorAllocationInfoCollection GetAssociationHistoryForSubjectAsJson(string subjectid, string startperiod, string endperiod);

        [OperationContract]
        [WebGet(UriTemplate = "GetAssociationHistoryForSubject/{subjectid}/{startperiod}/{endperiod}", ResponseFormat = WebMessageFormat.Xml)]
        SensorAllocationInfoCollection GetAssociationHistoryForSubject(string subjectid, string startperiod, string endperiod);

        /// <summary>
        /// POST, yet both values come from the path; no parameter is read from the body, so
        /// RequestFormat has nothing to deserialize.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "json/CreateCurrentAssociation/{sensorserialid}/{subjectid}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SensorAllocationInfo CreateCurrentAssociationAsJson(string sensorserialid, string subjectid);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "CreateCurrentAssociation/{sensorserialid}/{subjectid}", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        SensorAllocationInfo CreateCurrentAssociation(string sensorserialid, string subjectid);

        /// <summary>
        /// starttime arrives as text from the path, like every other time in this contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "json/CreateBackdatedCurrentAssociation/{sensorserialid}/{subjectid}/{starttime}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SensorAllocationInfo CreateBackdatedCurrentAssociationAsJson(string sensorserialid, string subjectid, string starttime);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "CreateBackdatedCurrentAssociation/{sensorserialid}/{subjectid}/{starttime}", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        SensorAllocationInfo CreateBackdatedCurrentAssociation(string sensorserialid, string subjectid, string starttime);

        /// <summary>
        /// Both ends of the period are path segments, so they are subject to the same slash rule as
        /// the history queries.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "json/CreatePeriodAssociation/{sensorserialid}/{subjectid}/{startperiod}/{endperiod}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SensorAllocationInfo CreatePeriodAssociationAsJson(string sensorserialid, string subjectid, string startperiod, string endperiod);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "CreatePeriodAssociation/{sensorserialid}/{subjectid}/{startperiod}/{endperiod}", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        SensorAllocationInfo CreatePeriodAssociation(string sensorserialid, string subjectid, string startperiod, string endperiod);

        /// <summary>
        /// A GET with two segments: the sensor and the moment to look up.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "json/GetAssociatedSubjectAtTime/{sensorserialid}/{timestamp}", ResponseFormat = WebMessageFormat.Json)]
        SubjectInfo GetAssociatedSubjectAtTimeAsJson(string sensorserialid, string timestamp);

        [OperationContract]
        [WebGet(UriTemplate = "GetAssociatedSubjectAtTime/{sensorserialid}/{timestamp}", ResponseFormat = WebMessageFormat.Xml)]
        SubjectInfo GetAssociatedSubjectAtTime(string sensorserialid, string timestamp);

        [OperationContract]
        [WebGet(UriTemplate = "json/GetAssociatedSubjectInPeriod/{sensorserialid}/{startperiod}/{endperiod}", ResponseFormat = WebMessageFormat.Json)]
        SubjectInfo GetAssociatedSubjectInPeriodAsJson(string sensorserialid, string startperiod, string endperiod);

        [OperationContract]
        [WebGet(UriTemplate = "GetAssociatedSubjectInPeriod/{sensorserialid}/{startperiod}/{endperiod}", ResponseFormat = WebMessageFormat.Xml)]
        SubjectInfo GetAssociatedSubjectInPeriod(string sensorserialid, string startperiod, string endperiod);

        /// <summary>
        /// subjectInfo is absent from the template, so it is deserialized from the JSON request
        /// body; with the default bare body style, the body is the SubjectInfo object itself, not
        /// wrapped in the parameter's name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "json/CreateSubject", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SubjectInfo CreateSubjectAsJson(SubjectInfo subjectInfo);

        /// <summary>
        /// PUT with no body parameter; the sensor is named only in the path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "json/DisassociateSensor/{sensorserialid}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SensorAllocationInfo DisassociateSensorAsJson(string sensorserialid);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "json/DisassociateSensorAtTime/{sensorserialid}/{endtimestamp}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SensorAllocationInfo DisassociateSensorAtTimeAsJson(string sensorserialid, string endtimestamp);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "DisassociateSensor/{sensorserialid}", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        SensorAllocationInfo DisassociateSensor(string sensorserialid);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "DisassociateSensorAtTime/{sensorserialid}/{endtimestamp}", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        SensorAllocationInfo DisassociateSensorAtTime(string sensorserialid, string endtimestamp);

        /// <summary>
        /// The XML twin of CreateSubjectAsJson reads the same subjectInfo from an XML body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "CreateSubject", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        SubjectInfo CreateSubject(SubjectInfo subjectInfo);

        /// <summary>
        /// Combines both sources: subjectid from the path, subjectInfo from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "json/UpdateSubject/{subjectid}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SubjectInfo UpdateSubjectAsJson(string subjectid, SubjectInfo subjectInfo);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "UpdateSubject/{subjectid}", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        SubjectInfo UpdateSubject(string subjectid, SubjectInfo subjectInfo);

        /// <summary>
        /// A void operation answers with an empty body, so the HTTP status code alone tells the
        /// caller the result.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "json/DeleteAssociation/{manifestid}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void DeleteAssociationAsJson(string manifestid);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "DeleteAssociation/{manifestid}", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        void DeleteAssociation(string manifestid);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "json/DeleteSubject/{subjectid}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void DeleteSubjectAsJson(string subjectid);

        /// <summary>
        /// Like DeleteAssociation, takes its id from the path and returns no body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "DeleteSubject/{subjectid}", RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        void DeleteSubject(string subjectid);
    }
}
