/*
 * Shared helpers for service operations: role checks for the logged-in user, a per-session string
 * store, and setters for the HTTP status of the current reply. LoggedInUser holds a ClientUser
 * whose Type string is compared with the names produced by UserClassManager.GetStringValue. Role
 * checks and level mapping therefore depend on both using the same spellings. WebUtils and
 * ResponseHandler write the status code and description onto the WCF web response, which the pipe
 * inspector copies into a reply header.
 */
using System;
using System.ComponentModel;
using System.ServiceModel.Web;
using System.Net;
using System.Collections.Generic;
using System.Web.UI;

namespace SMServices
{
    public static class Utilities
    {
        private static string _registeredUser;
        public static string RegisteredUser
        {
            get
            {
                // Falls back to a fixed default name whenever the field is null.
                if (_registeredUser == null)
                    return "Solraro Limited";
                return _registeredUser;
            }
        }

        public static LoggedInUser CurrentUser
        {
            get
            {
                // Returns null outside a web operation, so callers must handle a missing user.
                if (WebOperationContext.Current == null)
                    return null;

                return OperationContextRequestId.GetAssociatedUser();
            }
        }
    }

    public class UserSessionState
    {
        public UserSessionState()
        {
            State = new Dictionary<string, string>();
        }

        public Dictionary<string, string> State { get; set; }

        public string this[string key]
        {
            get
            {
                // Missing keys read as null rather than throwing.
                if (State.ContainsKey(key))
                    return State[key];
                return null;
            }
            set
            {
                // Assigning null removes an existing key. Assigning null to an absent key stores a
                // null entry, which still reads as null.
                if (value == null && State.ContainsKey(key))
                    State.Remove(key);
                else
                    State[key] = value;
            }
        }
    }

    public class LoggedInUser
    {
        /// <summary>
        /// Values are set explicitly, so the integer behind each status stays fixed.
        /// </summary>
        public enum ClientStatus : int
        {
            Unlicensed = 0,
            ExpiredLicense = 1,
            Licensed = 2,
            ExpiredVersion = 3,
            Invalid = 4,
            InvalidClient = 5,
            LicensedUnconfirmed = 6
        }

        public string Modulator { get; internal set; }
        public string LicenseInfo { get; set; }
        public ClientStatus LicenseState { get; set; }
        public ClientUser User { get; set; }
        public int CurrentClientId { get; set; }
        public int MaxSubjects { get; set; }

        public LoggedInUser()
        {
            // New users start as Unlicensed until a status is assigned.
            LicenseState = ClientStatus.Unlicensed;
        }

        public bool IsSuperAdmin
        {
            // Each Is… check is false when User is null and otherwise compares Type with the
            // string from UserClassManager.
            get { return User != null && User.Type == UserClassManager.GetStringValue(UserClass.SuperAdministrator); }
        }

        public bool IsAdmin
        {
            get { return User != null && User.Type == UserClassManager.GetStringValue(UserClass.Administrator); }
        }

        public bool IsStandardUser
        {
            get { return User != null && User.Type == UserClassManager.GetStringValue(UserClass.StandardUser); }
        }

        public bool IsMonitorUser
        {
            get { return User != null && User.Type == UserClassManager.GetStringValue(UserClass.Monitor); }
        }

        public bool IsAnalystUser
        {
            get { return User != null && User.Type == UserClassManager.GetStringValue(UserClass.Analyst); }
        }

        public bool IsDataUser
        {
            get { return User != null && User.Type == UserClassManager.GetStringValue(UserClass.DataAgent); }
        }

        public UserClass Level
        {
            get
            {
                // Throws NullReferenceException when User is null, and a plain Exception for any
                // Type outside the six names.
                switch (User.Type)
                {
                    case "SuperAdmin":
                        return UserClass.SuperAdministrator;
                    case "Admin":
                        return UserClass.Administrator;
                    case "User":
                        return UserClass.StandardUser;
                    case "Analyst":
                        return UserClass.Analyst;
                    case "Monitor":
                        return UserClass.Monitor;
                    case "Data":
                        return UserClass.DataAgent;
                }
                throw new Exception("Unknown user level");
            }
        }

        /// <summary>
        /// Returns true when (typeName) user type has equal or greater rights than (this) user
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public bool HasRightsOf(string typeName)
        {
            // Checks whether this user's own type is the named one or ranks above it. Monitor and
            // Analyst are parallel branches under User, and Data sits directly under SuperAdmin.
            // An Analyst passes for "Analyst" but fails "Monitor", and an Admin fails "Data".
            // Unknown names give false.
            switch (typeName)
            {
                case "SuperAdmin":
                    return IsSuperAdmin;
                case "Admin":
                    return IsSuperAdmin || IsAdmin;
                case "User":
                    return IsSuperAdmin || IsAdmin || IsStandardUser;
                case "Monitor":
                    return IsSuperAdmin || IsAdmin || IsStandardUser || IsMonitorUser;
                case "Analyst":
                    return IsSuperAdmin || IsAdmin || IsStandardUser || IsAnalystUser;
                case "Data":
                    return IsSuperAdmin || IsDataUser;
            }
            return false;
        }

        public bool HasRightsOf(UserClass userClass)
        {
            // The enum is converted to the same type string, so enum values without a mapping are
            // checked as Monitor.
            return HasRightsOf(UserClassManager.GetStringValue(userClass));
        }
    }

    public class Client
    {
        public int Id { get; set; }
        public string License { get; set; }
    }

    public class ClientUser
    {
        public enum UserType
        {
            SuperAdmin
        }

        public ClientUser()
        {
            this.Client = new Client();
        }

        public int Id { get; set; }
        public string Type { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public int? ClientId { get; set; }
        public Client Client { get; set; }

        public string EncryptPassword(string clearPassword)
        {
            // Type and Name are concatenated as the key input; for example, Type Admin and Name
            // Desk give AdminDesk. Changing either after encryption means DecryptPassword uses a
            // different value.
            return SubjectManagementServiceAuthorizationManager.Encrypt(clearPassword, Type + Name, false);
        }

        public string DecryptPassword()
        {
            return SubjectManagementServiceAuthorizationManager.Decrypt(Password, Type + Name, false);
        }
    }

    public static class UserClassManager
    {
        public static string GetStringValue(UserClass userClass)
        {
            // Starts as Monitor, so any enum value without a case maps to Monitor.
            string result = "Monitor";

            switch (userClass)
            {
                case UserClass.Administrator:
                    result = "Admin"; break;
                case UserClass.Analyst:
                    result = "Analyst"; break;
                case UserClass.DataAgent:
                    result = "Data"; break;
                case UserClass.Monitor:
                    result = "Monitor"; break;
                case UserClass.StandardUser:
                    result = "User"; break;
                case UserClass.SuperAdministrator:
                    result = "SuperAdmin"; break;
            }
            return result;
        }
    }

    public class ResponseHandler<T>
    {
        public T DefaultErrorInstance { get; set; }

        public T SetResponse(HttpStatusCode statusCode, string statusDescription, T returnInstance)
        {
            // Requires a current WebOperationContext. It sets the status and returns the given
            // instance, so a caller can return the result of this call directly.
            WebOperationContext.Current.OutgoingResponse.StatusCode = statusCode;
            WebOperationContext.Current.OutgoingResponse.StatusDescription = statusDescription;
            return returnInstance;
        }

        public T SetResponse(HttpStatusCode statusCode, string statusDescription)
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = statusCode;
            WebOperationContext.Current.OutgoingResponse.StatusDescription = statusDescription;
            // Returns the configured error instance, which is default(T) until
            // DefaultErrorInstance is set.
            return DefaultErrorInstance;
        }
    }

    public class WebUtils
    {
        /// <summary>
        /// Instance helper that sets the status through the static overload and passes
        /// returnInstance through unchanged.
        /// </summary>
        private T SetResponse<T>(HttpStatusCode statusCode, string statusDecription, T returnInstance)
        {
            SetResponse(statusCode, statusDecription);
            return returnInstance;
        }

        private bool CheckUTCDate(DateTime target)
        {
            // A Local or Unspecified date fails: it sets a 400 response with the UTC message and
            // returns false.
            if (target.Kind != DateTimeKind.Utc)
            {
                SetResponseInvalid("Date and time must be specified in Universal Coordinated Time.");
                return false;
            }
            return true;
        }

        private bool CheckUTCDate(DateTime? target)
        {
            // A null value passes; only a present non-UTC value is rejected.
            if (target.HasValue)
            {
                if (target.Value.Kind != DateTimeKind.Utc)
                {
                    SetResponseInvalid("Date and time must be specified in Universal Coordinated Time.");
                    return false;
                }
            }
            return true;
        }

        public static void SetResponse(HttpStatusCode statusCode)
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = statusCode;
            // The description is the enum name, for example NotFound. Unlike the two-argument
            // overload, this one requires a web operation context.
            WebOperationContext.Current.OutgoingResponse.StatusDescription = statusCode.ToString();
        }

        public static void SetResponse(HttpStatusCode statusCode, string statusDescription)
        {
            // Falls back to the ASP.NET context, and does nothing when neither context exists.
            if (WebOperationContext.Current != null)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = statusCode;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = statusDescription;
            }
            else if (System.Web.HttpContext.Current != null)
            {
                System.Web.HttpContext.Current.Response.StatusCode = (int)statusCode;
                System.Web.HttpContext.Current.Response.StatusDescription = statusDescription;
            }
        }

        public static void SetResponseUnauthorized()
        {
            SetResponseUnauthorized(null);
        }
        public static void SetResponseUnauthorized(string message)
        {
            // Null or whitespace messages are replaced by a default text, and the other helpers
            // below follow the same rule.
            SetResponse(HttpStatusCode.Unauthorized, string.IsNullOrWhiteSpace(message) ? "Insufficient user privileges for operation." : message);
        }

        public static void SetResponseInvalid()
        {
            SetResponseInvalid(null);
        }
        public static void SetResponseInvalid(string message)
        {
            SetResponse(HttpStatusCode.BadRequest, string.IsNullOrWhiteSpace(message) ? "The specified operation could not be executed." : message);
        }

        public static void SetResponseConflicted()
        {
            SetResponseConflicted(null);
        }
        public static void SetResponseConflicted(string message)
        {
            SetResponse(HttpStatusCode.Conflict, string.IsNullOrWhiteSpace(message) ? "A concurrency issue or conflict occurred during the requested operation." : message);
        }

        public static void SetResponseError()
        {
            // The empty string selects the default 500 text.
            SetResponseError("");
        }

        public static void SetResponseError(Exception ex)
        {
            // The message includes only the first inner exception, and ex must not be null. A status
            // description is one line, so the messages are joined by a space.
            SetResponseError("Service Failure: " + ex.Message + (ex.InnerException != null ? (" " + ex.InnerException.Message) : ""));
        }

        public static void SetResponseError(string message)
        {
            SetResponse(HttpStatusCode.InternalServerError, string.IsNullOrWhiteSpace(message) ? "The service operation encountered a problem." : message);
        }

        public static void SetResponseNotFound()
        {
            SetResponseNotFound(null);
        }
        public static void SetResponseNotFound(string message)
        {
            SetResponse(HttpStatusCode.NotFound, string.IsNullOrWhiteSpace(message) ? "The specified resource was not found." : message);
        }
    }
}
