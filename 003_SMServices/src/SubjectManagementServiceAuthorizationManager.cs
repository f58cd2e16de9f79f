/*
 * Decides whether each WCF request may proceed, and grades signed license strings. CheckAccessCore
 * reads credentials from an HTTP Basic header, a named-pipe token or the query string. If there
 * are none, it accepts callers on this machine as a built-in guest admin. The accepted user is
 * recorded in OperationContextRequestId, and a completion handler removes it again. All license
 * routines go through the four-output Meh, which decrypts an RSA-protected string with an embedded
 * public key and walks it through a chain of checks. SystemHom and Hom derive extra key text that
 * Encrypt and Decrypt append to their passwords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using System.Net;
using System.Globalization;
using SMLibrary.Classes;
using System.Web;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Data.Common;
using SMLibrary;
using System.Xml.Serialization;
using System.Net.Mail;
using System.Data.SQLite;

namespace SMServices
	{
	public class SubjectManagementServiceAuthorizationManager : ServiceAuthorizationManager
		{
		static SubjectManagementServiceAuthorizationManager _core = new SubjectManagementServiceAuthorizationManager();

		/// <summary>
		/// _tokCmp is the plaintext that a license token must decrypt back to. _tokPrefix is
		/// prepended to the license salt to form the token password.
		/// </summary>
		const string _tokCmp = "Contoso Ltd";
		const string _tokPrefix = "TOKEN_PREFIX";

		const int _defMaxSubjects = 0; // unlicensed

		public static bool AuthenticateRequest()
			{
			return _core.CheckAccessCore(null);
			}

		protected override bool CheckAccessCore(OperationContext operationContext)
			{
			try
				{
				string authCode = null;
				if (operationContext == null)
					{
					// this happens when a request cannot be routed through to the service for some reason (e.g. no Network Service permission to create client host).
					return false;
					}

				// Subscribed before any credential check, so that when the operation completes,
				// the handler below drops whatever user this check associates with the context.
				operationContext.OperationCompleted += operationContext_OperationCompleted;

				Message request = operationContext.RequestContext.RequestMessage;
				HttpRequestMessageProperty prop = null;
				// If the HTTP property is missing or the lookup throws ArgumentException, prop
				// stays null. The request is then handled as named pipe, and its token is used
				// instead of a header.
				try
					{
					prop = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
					}
				catch (ArgumentException)
					{
					}
				if (prop != null)
					authCode = prop.Headers[HttpRequestHeader.Authorization];
				else
					authCode = NetNamedPipeAuthenticationDispatchInspector.AuthenticationToken;

				// First see if there's an auth http header with the credentials in
				string user = "";
				string pass = "";
				int forClient = 0;
				if (!string.IsNullOrWhiteSpace(authCode) && authCode.Length > 5)
					{
					try
						{
						// Spaces are removed first, so the scheme and the base64 text run
						// together. The first five characters are compared case-insensitively with
						// basic. The rest is decoded as UTF-8 and split on colons into user and
						// password. Exceptions are swallowed. A value with no colon still sets
						// user before the password lookup throws, which leaves pass empty.
						authCode = authCode.Replace(" ", "");
						if (!(authCode.Substring(0, 5).ToLower() != "basic"))
							{
							string[] authVals = Encoding.UTF8.GetString(Convert.FromBase64String(authCode.Substring(5, authCode.Length - 5))).Split(":".ToCharArray());
							user = authVals[0];
							pass = authVals[1];
							}
						}
					catch
						{ }
					}
				// The query string is read only for HTTP requests with no header user. An auth
				// parameter holding base64 user:password takes precedence over separate username
				// and password parameters. The clientid parameter is only read here.
				if (string.IsNullOrWhiteSpace(user) && prop != null)
					{
					// Then see if it's in the query string
					prop = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
					NameValueCollection data = HttpUtility.ParseQueryString(prop.QueryString);
					if (data["auth"] != null)
						{
						string[] authVals = Encoding.UTF8.GetString(Convert.FromBase64String(data["auth"])).Split(":".ToCharArray());
						user = authVals[0];
						pass = authVals[1];
						}
					else
						{
						if (data["username"] != null)
							user = data["username"];
						if (data["password"] != null)
							pass = data["password"];
						}
					int.TryParse(data["clientid"], out forClient);
					}
				// Last resort for requests without credentials. The caller counts as local if any
				// of its addresses is loopback or one of this host's own DNS addresses. The
				// address comes from the remote endpoint property. Without that property, non-HTTP
				// requests resolve the To header's host, and HTTP requests get no addresses. Any
				// exception inside the try means not local.
				if (string.IsNullOrWhiteSpace(user))
					{
					// All else fails, if they access the service locally, then allow default credentials
					IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
					bool local = false;
					try
						{
						IPAddress[] callerAddresses;
						IPAddress callerIp;
						RemoteEndpointMessageProperty remote = request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name) ? request.Properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty : null;
						if (remote != null && IPAddress.TryParse(remote.Address, out callerIp))
							callerAddresses = new IPAddress[] { callerIp };
						else if (prop == null)
							callerAddresses = Dns.GetHostEntry(operationContext.RequestContext.RequestMessage.Headers.To.Host).AddressList;
						else
							callerAddresses = new IPAddress[0];
						foreach (IPAddress ip in callerAddresses)
							{
							if (IPAddress.IsLoopback(ip) || Array.IndexOf(host.AddressList, ip) != -1)
								{
								local = true;
								break;
								}
							}
						}
					catch
						{
						local = false;
						}
					if (local)
						{
						// A local caller is stored as a guest of type Admin with client 0 and let
						// through with no license evaluation.
						OperationContextRequestId.AssociateUser(new LoggedInUser
							{
							User = new ClientUser { Name = "Default User", Password = "", Username = "Guest", Id = 0, Type = "Admin", ClientId = 0, Client = new Client() },
							CurrentClientId = 0
							});
						return true;
						}
					}

				LoggedInUser ret = null;
				ClientUser auth = null;
				string newLicense = null;
				if (!string.IsNullOrWhiteSpace(user))
					{
					auth = null;
					if (auth != null && auth.DecryptPassword() != pass)
						{
						// Auth failed
						auth = null;
						newLicense = null;
						}
					}
				// With no matched user record, the response is marked 401 with a description, ret
				// stays null and the method returns false.
				if (auth == null)
					{
					if (operationContext != null)
						{
						WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
						WebOperationContext.Current.OutgoingResponse.StatusDescription = "Specified user credentials were not recognised.";
						}
					}
				else
					{
					ret = new LoggedInUser
						{
						User = auth,
						CurrentClientId = (auth.Type != ClientUser.UserType.SuperAdmin.ToString() && auth.ClientId != null) ? auth.ClientId.Value : 0
						};
					int licSubjects = 1;
					string licStat = "Not Licensed";
					string licMod = "";
					if (newLicense != null)
						ret.LicenseState = Meh(newLicense, out licSubjects, out licStat, out licMod);
					else
						ret.LicenseState = auth.Client != null ? Meh(auth.Client.License, out licSubjects, out licStat, out licMod) : default(LoggedInUser.ClientStatus);
					ret.MaxSubjects = licSubjects;
					ret.LicenseInfo = licStat;
					ret.Modulator = licMod;

					if (forClient > 0)
						{
						if (auth.Type != ClientUser.UserType.SuperAdmin.ToString())
							{
							// Not authorised - we didn't want to break on "whoAmI".
							ret = null;
							if (operationContext != null)
								{
								WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
								WebOperationContext.Current.OutgoingResponse.StatusDescription = "Not authorised for client " + forClient;
								}
							}
						else
							ret.CurrentClientId = forClient;
						}
					}

				if (auth != null)
					OperationContextRequestId.AssociateUser(ret);

				return ret != null;
				}
			finally
				{
				}
			}

		/// <summary>
		/// Removes the completed context's entry so that the static map does not keep holding it.
		/// </summary>
		private void operationContext_OperationCompleted(object sender, EventArgs e)
			{
			OperationContextRequestId.RemoveAssociatedUser(sender as OperationContext);
			}

		/// <summary>
		/// Encrypt and Decrypt use the same fixed byte array and flag, and append Hom or SystemHom
		/// to passwordMixer. A value encrypted with applyUserSalt true therefore decrypts only
		/// while Utilities.CurrentUser has the same Modulator.
		/// </summary>
		public static string Encrypt(string clearInput, string passwordMixer, bool applyUserSalt)
			{
			return Encryptor.Encrypt(clearInput, passwordMixer + (applyUserSalt ? Hom : SystemHom), new byte[] { 1, 2, 3, 4, 5 }, false);
			}
		public static string Decrypt(string encryptedInput, string passwordMixer, bool applyUserSalt)
			{
			return Encryptor.Decrypt(encryptedInput, passwordMixer + (applyUserSalt ? Hom : SystemHom), new byte[] { 1, 2, 3, 4, 5 }, false);
			}

		/// <summary>
		/// Each query-string helper reads the current ASP.NET request. It returns defaultValue when
		/// the key is absent or when anything throws, such as a missing HttpContext or a parse
		/// failure.
		/// </summary>
		public static string GetQueryString(string key, string defaultValue)
			{
			try
				{
				var v = HttpContext.Current.Request.QueryString[key];
				return v != null ? v : defaultValue;
				}
			catch
				{ }
			return defaultValue;
			}
		public static int GetQueryStringInteger(string key, int defaultValue)
			{
			try
				{
				var v = HttpContext.Current.Request.QueryString[key];
				return v != null ? int.Parse(v) : defaultValue;
				}
			catch
				{ }
			return defaultValue;
			}
		public static bool GetQueryStringBoolean(string key, bool defaultValue)
			{
			try
				{
				var v = HttpContext.Current.Request.QueryString[key];
				return v != null ? bool.Parse(v) : defaultValue;
				}
			catch
				{ }
			return defaultValue;
			}
		public static double GetQueryStringDouble(string key, double defaultValue)
			{
			try
				{
				var v = HttpContext.Current.Request.QueryString[key];
				return v != null ? double.Parse(v) : defaultValue;
				}
			catch
				{ }
			return defaultValue;
			}
		public static DateTime? GetQueryStringDate(string key, DateTime? defaultValue)
			{
			try
				{
				var v = HttpContext.Current.Request.QueryString[key];
				if (v == null)
					return defaultValue;
				// An eight-character value parses as yyyyMMdd at midnight. Anything longer must
				// match yyyyMMddHHmmss exactly, so a ten-character value falls back to
				// defaultValue.
				return DateTime.ParseExact(v, "yyyyMMdd" + (v.Length > 8 ? "HHmmss" : ""), CultureInfo.CurrentCulture);
				}
			catch
				{ }
			return defaultValue;
			}

		internal static string GetLicenseStatus(string thennyHom)
			{
			int subs;
			string licStat;
			string licMod;
			Meh(thennyHom, out subs, out licStat, out licMod);
			return licStat;
			}
		internal static bool IsLicenseValid(string thennyHom)
			{
			int subs;
			string licStat;
			string licMod;
			LoggedInUser.ClientStatus stat = Meh(thennyHom, out subs, out licStat, out licMod);
			// Both a confirmed and an unconfirmed license count as valid.
			return stat == LoggedInUser.ClientStatus.Licensed || stat == LoggedInUser.ClientStatus.LicensedUnconfirmed;
			}
		private static LoggedInUser.ClientStatus Meh(string thennyHom)
			{
			int subs;
			string licStat;
			string licMod;
			return Meh(thennyHom, out subs, out licStat, out licMod);
			}
		private static LoggedInUser.ClientStatus Meh(string thennyHom, out int subs)
			{
			string licMod;
			string licStat;
			return Meh(thennyHom, out subs, out licStat, out licMod);
			}
		private static LoggedInUser.ClientStatus Meh(string thennyHom, out string stat)
			{
			int subs;
			string licMod;
			return Meh(thennyHom, out subs, out stat, out licMod);
			}
		/// <summary>
		/// True when the home license has no salt, or when both licenses yield the same salt. An
		/// unparsable test license yields an empty salt, so it matches only a home license with no
		/// salt.
		/// </summary>
		internal static bool CompareUserSalt(string thennyHom, string thennyTest)
			{
			int subs;
			string licMod;
			string licStat;
			string licTestMod;
			Meh(thennyHom, out subs, out licStat, out licMod);
			Meh(thennyTest, out subs, out licStat, out licTestMod);
			return string.IsNullOrWhiteSpace(licMod) || licMod == licTestMod;
			}
		/// <summary>
		/// Only a licensed or unconfirmed license gets a token: the status is cleared and _tokCmp
		/// is encrypted under _tokPrefix plus the license salt. Otherwise the result is null, and
		/// licenseStatus keeps Meh's text.
		/// </summary>
		internal static string GenerateLicenseToken(string thennyHom, out string licenseStatus)
			{
			int subs;
			string licMod;
			LoggedInUser.ClientStatus stat = Meh(thennyHom, out subs, out licenseStatus, out licMod);
			if (stat == LoggedInUser.ClientStatus.Licensed || stat == LoggedInUser.ClientStatus.LicensedUnconfirmed)
				{
				licenseStatus = "";
				return Encryptor.Encrypt(_tokCmp, _tokPrefix + licMod, new byte[] { 1, 2, 3, 4, 5 }, false);
				}
			return null;
			}
		/// <summary>
		/// The counterpart of GenerateLicenseToken: the token must decrypt back to _tokCmp under
		/// the same password. An empty token or an invalid license returns false with Meh's status.
		/// A mismatch replaces that status with the signing message.
		/// </summary>
		internal static bool CheckLicenseToken(string thennyHom, string encryptedToken, out string licenseStatus)
			{
			int subs;
			licenseStatus = "";
			string licMod;
			LoggedInUser.ClientStatus stat = Meh(thennyHom, out subs, out licenseStatus, out licMod);
			if (!string.IsNullOrWhiteSpace(encryptedToken) && (stat == LoggedInUser.ClientStatus.Licensed || stat == LoggedInUser.ClientStatus.LicensedUnconfirmed))
				{
				string decode = Encryptor.Decrypt(encryptedToken, _tokPrefix + licMod, new byte[] { 1, 2, 3, 4, 5 }, false);
				if (!string.IsNullOrWhiteSpace(decode) && string.Compare(decode, _tokCmp) == 0)
					{
					licenseStatus = "";
					return true;
					}
				else
					licenseStatus = "Specified license is not signed with the correct password.";
				}
			return false;
			}

		/// <summary>
		/// Each check that passes overwrites ret and stat, so the last assignment made before a
		/// failing check or an exception is the result. Null, blank or one-character input stays
		/// Unlicensed, with subs at _defMaxSubjects.
		/// </summary>
		private static LoggedInUser.ClientStatus Meh(string thennyHom, out int subs, out string stat, out string salt)
			{
			salt = "";
			subs = _defMaxSubjects;
			LoggedInUser.ClientStatus ret = LoggedInUser.ClientStatus.Unlicensed;
			stat = "Not Licensed";
			if (!string.IsNullOrWhiteSpace(thennyHom) && thennyHom.Length > 1)
				{
				// A leading C marks the license as confirmed. That character is dropped before
				// decoding.
				bool confirmed = thennyHom[0] == 'C';
				thennyHom = thennyHom.Substring(1);
				ret = LoggedInUser.ClientStatus.Invalid;
				stat = "Invalid or Corrupt License";
				using (RSAEncryption rsa = new RSAEncryption())
					{
					try
						{
						rsa.LoadPublicFromXmlString(Properties.Resources.pk);
						const int bitsPerBlock = 172;
						// The rest of the string is cut into 172-character base64 blocks, which
						// are decrypted with the embedded public key and concatenated. A shorter
						// trailing piece is ignored: for example, 345 characters give two blocks
						// and drop the last character.
						int count = thennyHom.Length / bitsPerBlock;
						List<byte> bytes = new List<byte>();
						for (int i = 0; i < count; i++)
							{
							byte[] s = Convert.FromBase64String(thennyHom.Substring(bitsPerBlock * i, bitsPerBlock));
							byte[] b = rsa.PublicDecryption(s);
							bytes.AddRange(b);
							}
						// The fields are major, minor, a marker that must match the fixed string,
						// expiry ticks, a value that must equal Utilities.RegisteredUser, the
						// subject count and an optional salt. Any field count other than six or
						// seven stays Invalid.
						string[] fields = Encoding.UTF8.GetString(bytes.ToArray()).Split(",".ToCharArray());
						if (fields.Length == 6 || fields.Length == 7)
							{
							if (fields[2] == "LanratiaExplorer")
								{
								// Valid license
								int major = int.Parse(fields[0]);
								int minor = int.Parse(fields[1]);
								Version thisV = System.Reflection.Assembly.GetAssembly(typeof(ServiceCore)).GetName().Version;
								DateTime expiry = new DateTime(long.Parse(fields[3]));
								string processor = fields[4];
								int subjects = int.Parse(fields[5]);
								// The salt is set as soon as the fields parse, so it is returned
								// even when a later check fails.
								salt = fields.Length == 7 ? fields[6] : "";
								ret = LoggedInUser.ClientStatus.ExpiredVersion;
								stat = "License Version Expired (" + major + "." + minor + ")";
								// The assembly version must not exceed the licensed major.minor.
								// With a 2.3 license, 2.1 passes and 2.5 fails, while 1.9 passes
								// because a lower major skips the minor test.
								if (thisV.Major <= major && (thisV.Minor <= minor || thisV.Major < major))
									{
									ret = LoggedInUser.ClientStatus.InvalidClient;
									stat = "License Authority Mismatch";
									if (Utilities.RegisteredUser == processor)
										{
										ret = LoggedInUser.ClientStatus.ExpiredLicense;
										stat = "License Period Expired (" + expiry.ToString("dd/MM/yyyy") + ")";
										// Only a confirmed license raises subs to the licensed
										// count. An unconfirmed one keeps _defMaxSubjects and is
										// marked INACTIVE.
										if (expiry > DateTime.UtcNow)
											{
											if (confirmed)
												{
												subs = subjects;
												ret = LoggedInUser.ClientStatus.Licensed;
												stat = "Licensed (" + subjects + " Subjects, " + expiry.ToString("dd/MM/yyyy") + ")";
												}
											else
												{
												ret = LoggedInUser.ClientStatus.LicensedUnconfirmed;
												stat = "Licensed (" + subjects + " Subjects, " + expiry.ToString("dd/MM/yyyy") + ", INACTIVE)";
												}
											}
										}
									}
								}
							}
						}
					catch
					{}
					}
				}
			return ret;
			}

		/// <summary>
		/// Decrypts the ek resource block by block, the same way as a license, and returns its
		/// fourth comma-separated field. Too few fields or any exception yields an empty string.
		/// This runs again on every read.
		/// </summary>
		internal static string SystemHom
			{
			get
				{
				using (RSAEncryption rsa = new RSAEncryption())
					{
					try
						{
						string enc = Properties.Resources.ek;
						if (!string.IsNullOrWhiteSpace(enc))
							{
							rsa.LoadPublicFromXmlString(Properties.Resources.pk);
							const int bitsPerBlock = 172;
							int count = enc.Length / bitsPerBlock;
							List<byte> bytes = new List<byte>();
							for (int i = 0; i < count; i++)
								{
								byte[] s = Convert.FromBase64String(enc.Substring(bitsPerBlock * i, bitsPerBlock));
								byte[] b = rsa.PublicDecryption(s);
								bytes.AddRange(b);
								}
							string[] fields = Encoding.UTF8.GetString(bytes.ToArray()).Split(",".ToCharArray());
							if (fields.Length >= 4)
								{
								return fields[3];
								}
							}
						}
					catch
						{ }
					}
				return "";
				}
			}
		internal static string Hom
			{
			get
				{
				// When there is no current user, Hom equals SystemHom.
				return SystemHom + (Utilities.CurrentUser != null ? Utilities.CurrentUser.Modulator : "");
				}
			}
		}
	}
