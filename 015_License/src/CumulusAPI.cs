/*
 * Talks to a JSON licensing web service through static calls. Each public call fills a request
 * object, serializes it with Json.NET and hands it to PostData, which posts it and maps the
 * response's status field to a CUMULUS_RETURN_CODE. The typed response is then parsed separately.
 * Activation produces UserCredentials whose host names the server that accepted the OTP:
 * production is tried first, then staging. GetAccessToken, RenewAccessToken, GetLicense and
 * PostClientEvent build their URLs from that host. GetLicense and PostClientEvent also need an
 * AccessToken, which is obtained from those credentials first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using DradeTia;
using System.Security.Cryptography;
using CmnTelem;

namespace License
{
    public class CumulusAPI
    {
        #region POCOs
        /// <summary>
        /// Filled by ProcessActivationResponse; host holds only a host name, and GetBaseServerURL
        /// prefixes Scheme to it for every later call.
        /// </summary>
        public class UserCredentials
        {
            public string userName;
            public string password;
            public string deviceID;
            public string host;
            public string AuthToken;
            public string ReAuthToken;
        }

        /// <summary>
        /// Chooses between StagingHost and ProductionHost when activating; other calls use the host
        /// stored in UserCredentials instead.
        /// </summary>
        private enum CumulusHost { 
            STAGING,
            PRODUCTION
        };

        /// <summary>
        /// Field names become the JSON keys, so renaming a field changes the wire format; action,
        /// accountType and clientVersion are sent with these defaults.
        /// </summary>
        public class AccessTokenRequest
        {
            public string userName;
            public string password;
            public string action = "login";
            public string accountType = "ADMIN";
            public string clientVersion = "1.0";
        }

        public class RenewTokenRequest
        {
            public string zReAuthToken;
            public string userEmail;
            public string clientVersion = "1.0";
        }

        /// <summary>
        /// Tokens are read directly from the response's top level, next to the status object that
        /// PostData evaluates.
        /// </summary>
        private class AccessTokenResponse
        {
            public string zAuthToken;
            public string zReAuthToken;
            public WebStatus status;
        }

        private class GenericResponse
        {
            public WebStatus status;
        }

        private class DeviceID
        {
            public string deviceID;
        }

        private class WebStatus
        {
            public string status_description;
            public string status;

            public WebStatus()
            { }

            public WebStatus(Exception e)
            {
                status = "ERROR";
                status_description = "EXCEPTION: " + e.ToString();
            }

            /// <summary>
            /// The status becomes the enum member's name, for example "ERROR_NETWORK_ACCESS", and
            /// the description holds the exception text.
            /// </summary>
            public WebStatus(CUMULUS_RETURN_CODE err, Exception e)
            {
                status = err.ToString();
                status_description = e.ToString();
            }
        }

        private class LicenseCheckResponse
        {
            public WebStatus status;
            public CumulusAPI.License license;
        }

        /// <summary>
        /// The license as returned by GetLicense or DeserializeLicense; missing JSON keys leave
        /// fields at null, zero or false.
        /// </summary>
        public class License
        {
            public string description;
            public UInt64 creationDate;
            public string statusMessage;
            public string remediationAction;
            public string sku;
            public string[] featureId;
            public string licenseKey;
            public string licenseState;
            public UInt64 expirationDate;
            public UInt64 lastUpdated;
            public Boolean subCancelled;
            public string licenseType;
        }

        public class AccessToken
        {
            public string zAuthToken;
            public string zReAuthToken;

            public override string ToString()
            {
                return string.Format("zAuthToken: {0}, zReAuthToken: {1}", zAuthToken, zReAuthToken);
            }
        }

        public class EventMessage
        {
            public string msgVersion = "1.0";
            public string msgSentTime { get; set; }

            /// <summary>
            /// Serialized as a list of objects, each mapping a Key to a string value; msgSentTime
            /// must be set by the caller because nothing here assigns it.
            /// </summary>
            public List<Dictionary<Key, string>> eventList { get; set; }
        }

        /// <summary>
        /// Base request for every activation. The builders below overwrite action and accountType
        /// as needed, and SetCommonActivationRequestData fills the device fields.
        /// </summary>
        private class ActivationRequest
        {
            public string password;
            public string deviceID;
            public string deviceName;
            public string deviceOS;
            public string deviceSerialNumber;
            public string action = "ActivateUsingOTP";
            public string deviceModel = "PC";
            public string accountType = "ZA_AR";
            public string clientVersion = "1.0";
            public string deviceType = "PC";
        }

        // IPC4739 add response from server for username
        private class ActivationResponse
        {
            /// <summary>
            /// The string fields default to string.Empty, so a key absent from the JSON stays
            /// empty; ProcessActivationResponse's IsNullOrEmpty checks then treat it as missing.
            /// </summary>
            public WebStatus status;
            public string zAuthToken = string.Empty;
            public string zReAuthToken = string.Empty;
            public string partnerId = string.Empty;
            public string fw_user_id = string.Empty;
            public string fw_user_password = string.Empty;
            public string userName = string.Empty;
        }

        /// <summary>
        /// Derives from ActivationRequest so it can pass through the same ActivateOTP and
        /// SetCommonActivationRequestData path. SerializeObject uses the runtime type, so both the
        /// inherited and the added fields are sent.
        /// </summary>
        private class ActivationNameAndOTPRequest : ActivationRequest
        {
            public string accessToken;
            public string userName;
            public string zReAuthToken;
            public string activationID;
            public string oem;
            public string userEmail;
        }

        #endregion POCOs

        #region Public API
        /// <summary>
        /// Gets a CumulusAPI.AccessToken given a username and password.
        /// </summary>
        /// <param name="credentials">Credentials containing username/password</param>
        /// <param name="aToken">The access token which has been created against a username/password.</param>
        /// <param name="ReturnCode">A code relating to the status of the get token request.</param>
        /// <returns>True on sucess false otherwise.</returns>
        public static bool GetAccessToken(UserCredentials credentials, out AccessToken aToken, out CUMULUS_RETURN_CODE ReturnCode)
        {
            // The out values are set before any check, so every early return leaves a null token
            // and ERROR_DEFAULT unless a later step changes them.
            AccessToken token = null;
            aToken = null;
            ReturnCode = CUMULUS_RETURN_CODE.ERROR_DEFAULT;

            if (credentials == null)
            {
                return false;
            }

            // The password is never sent as entered; ComputeHash combines it with the user name,
            // and the server receives only the hex digest.
            AccessTokenRequest requestMessage = new AccessTokenRequest()
            {
                userName = credentials.userName,
                password = ComputeHash(credentials.userName, credentials.password),
            };

            string data = JsonSerialize(requestMessage);

            Logger.Info("Request for user: {0}.", requestMessage.userName);

            string server = GetAccessTokenURL(credentials);

            WebStatus status;
            string jsonResponse;
            // An empty access token makes PostData omit the Z-ACCESS-TOKEN header, since this
            // request is what obtains the token.
            ReturnCode = PostData(server, data, "", out jsonResponse, out status);

            // Any non-OK code, including ERROR_NETWORK_ACCESS or ERROR_EXCEPTION from PostData,
            // ends here with false and a null token.
            if (ReturnCode != CUMULUS_RETURN_CODE.OK)
            {
                Logger.Error("Response from server: {0} with response: {1}. Return code {2} not OK.", server, jsonResponse, ReturnCode);
                aToken = token;
                return false;
            }

            Logger.Info("Response received from: {0}.", server);

            AccessTokenResponse response = DeserializeAccessToken(jsonResponse);

            // Success requires a non-empty zAuthToken; zReAuthToken is copied as it came and may
            // be null.
            if (!string.IsNullOrEmpty(response.zAuthToken))
            {
                token = new AccessToken();
                token.zAuthToken = response.zAuthToken;
                token.zReAuthToken = response.zReAuthToken;
                ReturnCode = CUMULUS_RETURN_CODE.OK;

                aToken = token;

                return true;
            }

            if (ReturnCode == CUMULUS_RETURN_CODE.STATUS_AUTH_FAILED)
            {
                Logger.Info("No access token returned from cumulus. Authentication refused. Subscription might be canceled.");
            }
            else
            {
                Logger.Error("Unexpected result from server: {0} unexepected response was: {1} return code was: {2}", server, jsonResponse, ReturnCode);
            }

            aToken = token;

            return false;

        }

        /// <summary>
        /// Renews an existing Access token.
        /// </summary>
        /// <param name="credentials">Credentials containing username/password</param>
        /// <param name="aToken">The new access token.</param>
        /// <param name="ReturnCode">A code relating to the status of the get token request.</param>
        /// <returns>True on sucess false otherwise.</returns>
        public static bool RenewAccessToken(UserCredentials credentials, out AccessToken aToken, out CUMULUS_RETURN_CODE ReturnCode)
        {
            AccessToken token = null;
            aToken = null;
            ReturnCode = CUMULUS_RETURN_CODE.ERROR_DEFAULT;

            if (credentials == null)
            {
                return false;
            }

            // Renewal sends no password: it sends the stored re-auth token and the user name under
            // the userEmail key.
            RenewTokenRequest requestMessage = new RenewTokenRequest()
            {
                userEmail = credentials.userName,
                zReAuthToken = credentials.ReAuthToken
            };

            string data = JsonSerialize(requestMessage);

            Logger.Info("RenewRequest for user: {0}.", requestMessage.userEmail);

            string server = GetRenewAccessTokenURL(credentials);

            WebStatus status;
            string jsonResponse;
            ReturnCode = PostData(server, data, "", out jsonResponse, out status);

            if (ReturnCode != CUMULUS_RETURN_CODE.OK)
            {
                Logger.Error("Response from server: {0} with response: {1}. Return code {2} not OK.", server, jsonResponse, ReturnCode);
                aToken = token;
                return false;
            }

            Logger.Info("Response received from: {0}.", server);

            AccessTokenResponse response = DeserializeAccessToken(jsonResponse);

            if (!string.IsNullOrEmpty(response.zAuthToken))
            {
                token = new AccessToken();
                token.zAuthToken = response.zAuthToken;
                token.zReAuthToken = response.zReAuthToken;
                ReturnCode = CUMULUS_RETURN_CODE.OK;

                aToken = token;

                return true;
            }

            if (ReturnCode == CUMULUS_RETURN_CODE.STATUS_AUTH_FAILED)
            {
                Logger.Info("No access token returned from cumulus. Authentication refused. Subscription might be canceled.");
            }
            else
            {
                Logger.Error("Unexpected result from server: {0} unexepected response was: {1} return code was: {2}", server, jsonResponse, ReturnCode);
            }

            aToken = token;

            return false;

        }

        /// <summary>
        /// Gets a license for the given device.
        /// </summary>
        /// <param name="accessToken">The access token.</param>
        /// <param name="credentials">Credentials containing deviceid</param>
        /// <param name="lic">The license.</param>
        /// <param name="ReturnCode">A code relating to the status of the get license request.</param>
        /// <returns>True on sucess false otherwise.</returns>
        public static bool GetLicense(AccessToken accessToken, UserCredentials credentials, out CumulusAPI.License lic, out CUMULUS_RETURN_CODE ReturnCode)
        {
            License license = null;
            lic = null;
            ReturnCode = CUMULUS_RETURN_CODE.ERROR_DEFAULT;

            // Both checks return false with ERROR_DEFAULT before any network call.
            if (accessToken == null)
            {
                Logger.Warning("[GetLicense] Access token is null");
                return false;
            }

            if (credentials == null)
            {
                Logger.Info("Failed to get deviceId");
                return false;
            }

            // The body carries only the device ID; the caller is identified by the token in the
            // Z-ACCESS-TOKEN header.
            DeviceID data = new DeviceID() { deviceID = credentials.deviceID };
            string json = JsonSerialize(data);

            Logger.Info("Request: {0}.", json);

            string response;
            string server = GetLicenseURL(credentials);
            WebStatus status;
            ReturnCode = PostData(server, json, accessToken.zAuthToken, out response, out status);

            Logger.Info("Response: {0}", response);

            // The body is parsed before the return code is checked. When PostData failed, the
            // response is null, Json.NET throws on it, the helper returns null, and the method
            // returns false while keeping PostData's code, for example ERROR_NETWORK_ACCESS.
            LicenseCheckResponse licenseResponse = DeserializeLicenseResponse(response);

            if (licenseResponse == null)
            {
                Logger.Error("Failed to parse license response");
                return false;
            }

            if (ReturnCode == CUMULUS_RETURN_CODE.OK)
            {
                // On OK the license is handed over as parsed; if the JSON had no license key, lic
                // is null even though the method returns true.
                license = licenseResponse.license;
                ReturnCode = CUMULUS_RETURN_CODE.OK;

                lic = license;

                return true;
            }
            else if (ReturnCode == CUMULUS_RETURN_CODE.DEVICE_AUTH_ERROR)
            {
                Logger.Error("Failed to get license. Device auth error.");
                ReturnCode = CUMULUS_RETURN_CODE.DEVICE_AUTH_ERROR;

                return false;
            }
            else
            {
                Logger.Error("Unexpected server response");
                return false;
            }
        }

        /// <summary>
        /// Posts a client event to a host.
        /// </summary>
        /// <param name="accessToken">The access token.</param>
        /// <param name="c">Credentials containing the host</param>
        /// <param name="message">The event data.</param>
        /// <returns>True on success false otherwise.</returns>
        public static bool PostClientEvent(AccessToken accessToken, UserCredentials c, EventMessage message)
        {
            // The token is dereferenced without a check, so callers must pass a non-null
            // AccessToken; the credentials only supply the host.
            string data = JsonSerialize(message);

            Logger.Info("Posting event: {0}", data);

            string response;
            string server = GetPostClientEventURL(c);

            WebStatus status;
            if (PostData(server, data, accessToken.zAuthToken, out response, out status) != CUMULUS_RETURN_CODE.OK)
            {
                Logger.Error("Failed to post client event");
                return false;
            }

            Logger.Info("Cumulus:  URL='{0}', Response='{1}'", server, response);
            return true;
        }


        /// <summary>
        /// Activates with an OTP to get the user credentials.  This method should be depricated in favor of ActivateOTP(x, UserCredential)
        /// Deprecating just yet so as not to break Win/Mac
        /// </summary>
        public static CUMULUS_RETURN_CODE ActivateOTP(string OTP, out UserCredentials cred)
        {
            // The plain variant sends the OTP as the password field with the base
            // ActivationRequest defaults.
            cred = null;

            if (string.IsNullOrEmpty(OTP))
            {
                Logger.Error("Cannot activate, invalid OTP");
                return CUMULUS_RETURN_CODE.ERROR_INVALID_PARAMETERS;
            }

            return ActivateOTP(MakeActivationRequest(OTP), out cred);
        }

       // IPC4739 added method
        /// <summary>
        /// Activates with an OTP to get the user credentials.
        /// </summary>
        public static CUMULUS_RETURN_CODE ActivateOTPAsTelco(string OTP, out UserCredentials cred)
        {
            // The telco variant derives both the user name and its hash from the OTP alone; see
            // MakeActivationRequestAsTelco.
            cred = null;

            if (string.IsNullOrEmpty(OTP))
            {
                Logger.Error("Cannot activate, invalid OTP");
                return CUMULUS_RETURN_CODE.ERROR_INVALID_PARAMETERS;
            }

            return ActivateOTP(MakeActivationRequestAsTelco(OTP), out cred);
        }

        /// <summary>
        /// Activates with an OTP to get the user credentials.  This method should be depricated in favor of ActivateOTP(x, UserCredential)
        /// Deprecating just yet so as not to break Win/Mac
        /// </summary>
        public static CUMULUS_RETURN_CODE ActivateOTP(string OTP, string Email, out UserCredentials cred)
        {
            // Both OTP and email must be non-empty; either missing returns
            // ERROR_INVALID_PARAMETERS without a request.
            cred = null;

            if (string.IsNullOrEmpty(OTP) || string.IsNullOrEmpty(Email))
            {
                Logger.Error("Cannot activate, invalid OTP or email");
                return CUMULUS_RETURN_CODE.ERROR_INVALID_PARAMETERS;
            }

            return ActivateOTP(MakeActivationRequest(OTP, Email), out cred);
        }

        private static CUMULUS_RETURN_CODE ActivateOTP(ActivationRequest aReq, out UserCredentials cred)
        {
            // Serialized once, so production and staging receive identical JSON.
            string jsonRequest = JsonSerialize(aReq);

            Logger.Info("Activation Request: action={0}, accountType={1}", aReq.action, aReq.accountType);

            CUMULUS_RETURN_CODE result = ActivateOTP(CumulusHost.PRODUCTION, jsonRequest, out cred);

            // if the activation failed against production attempt activation on staging host
            // this helps us when testing using the QA/Stage cumulus server
            // allows customer support to activate OTP's against the stage system to help customers.
            if (result != CUMULUS_RETURN_CODE.OK)
            {
                Logger.Info("OTP was invalid in production, checking staging.");
                // The staging attempt overwrites cred and its code is returned. For example, if
                // production answers ERROR_INVALID_OTP and staging accepts, the result is OK and
                // cred.host is StagingHost.
                result = ActivateOTP(CumulusHost.STAGING, jsonRequest, out cred);

                if (result != CUMULUS_RETURN_CODE.OK)
                {
                    Logger.Info("Both production and staging activations failed");
                }
            }

            return result;
        }

        private static CUMULUS_RETURN_CODE ActivateOTP(CumulusHost hostType, string jsonRequest, out UserCredentials cred)
        {
            cred = null;

            string server = GetActivationURL(hostType);

            WebStatus status;
            string jsonResponse;
            // The server address comes from hostType here, not from credentials, because no
            // credentials exist yet.
            CUMULUS_RETURN_CODE result = PostData(server, jsonRequest, "", out jsonResponse, out status);

            if (result == CUMULUS_RETURN_CODE.OK)
            {
                // A transport-level OK with an unusable body is downgraded to ERROR_DEFAULT, so
                // callers never see OK with null credentials.
                cred = ProcessActivationResponse(jsonResponse, hostType);
                if (cred != null)
                {
                    Logger.Info("Successfully activated against {0}", hostType.ToString());
                    result = CUMULUS_RETURN_CODE.OK;
                }
                else
                {
                    result = CUMULUS_RETURN_CODE.ERROR_DEFAULT;
                }
            }
            else
            {
                cred = null;
            }

            return result;
        }

        /// <summary>
        /// Mutates and returns the same object, so the builders can finish with a single return.
        /// The OS string is the version's first three parts; for example Major 10, Minor 0, Build
        /// 19045 gives "10.0.19045".
        /// </summary>
        private static ActivationRequest SetCommonActivationRequestData(ActivationRequest aReq)
        {
            aReq.deviceID = LicenseManager.Manager.ProductData.DeviceGUID;
            aReq.deviceName = Environment.MachineName;
            Version OSVersion = Environment.OSVersion.Version;
            aReq.deviceOS = string.Format("{0}.{1}.{2}", 
                OSVersion.Major,
                OSVersion.Minor,
                OSVersion.Build);
            aReq.deviceSerialNumber = "123123123123";

            return aReq;
        }

        // This method should be deprecated in favor of MakeActivationRequest(string OTP, string Email)
        // still used by Win and Mac
        private static ActivationRequest MakeActivationRequest(string OTP)
        {
            // Only the OTP is set; action "ActivateUsingOTP" and accountType "ZA_AR" come from the
            // ActivationRequest defaults.
            ActivationRequest requestMessage = new ActivationRequest()
            {
                password = OTP,
            };

            return SetCommonActivationRequestData(requestMessage);
        }

        private static ActivationRequest MakeActivationRequestAsTelco(string OTP)
        {
            // The OTP becomes the local part of the user name. The password is ComputeHash over
            // that user name and the OTP, the same scheme GetAccessToken uses for a user name and
            // password.
            ActivationNameAndOTPRequest requestMessage = new ActivationNameAndOTPRequest()
            {
                userName = string.Format("{0}@telco.example", OTP)
            };
            requestMessage.password = ComputeHash(requestMessage.userName, OTP);
            requestMessage.userEmail = null;
            requestMessage.oem = LicenseManager.Manager.ProductData.BrandID;
            requestMessage.accountType = "APPLE_OTP_CIDER";
            
            return SetCommonActivationRequestData(requestMessage);
        }

        /// <summary>
        /// The trimmed password and the trimmed, lower-cased user name are appended after a fixed
        /// prefix, and SHA-256 runs over the UTF-8 bytes. Because of the trimming and lower-casing,
        /// " Bob@Host " and "bob@host" give the same hash, while the password stays case-sensitive.
        /// A null argument throws.
        /// </summary>
        public static string ComputeHash(string userName, string password)
        {
            string passwordHash = null;

            // System wide prefix salt.
            string saltToHash = "<SALT_PLACEHOLDER>" + password.Trim() + userName.Trim().ToLower();

            System.Security.Cryptography.SHA256 theHasher = System.Security.Cryptography.SHA256.Create();
            byte[] hash = theHasher.ComputeHash(Encoding.UTF8.GetBytes(saltToHash));

            foreach (byte b in hash)
            {
                // Appending to a null string yields just the appended text, so the loop can start
                // from null. Each byte becomes two lower-case hex digits (0x0A gives "0a"), making
                // a 64-character result.
                passwordHash += string.Format("{0:x2}", b);
            }

            return passwordHash;
        }

        private static ActivationRequest MakeActivationRequest(string OTP, string Email)
        {
            // Here the OTP travels in the accessToken field and password is null, and both action
            // and accountType are overridden from the base defaults.
            ActivationNameAndOTPRequest requestMessage = new ActivationNameAndOTPRequest()
            {
                password = null,
                userName = null,
                userEmail = Email,
                accessToken = OTP,
                oem = LicenseManager.Manager.ProductData.BrandID,
                accountType = "OTP_TOKEN_RETAIL",
                action = "ActivateUsingRetailOtp"
            };

            return SetCommonActivationRequestData(requestMessage);
        }

        #endregion Public API

        #region Helpers

        /// <summary>
        /// Failures are logged and return null instead of throwing, so callers pass null on to
        /// PostData, whose catch turns it into ERROR_EXCEPTION.
        /// </summary>
        private static string JsonSerialize(object obj)
        {
            string json = null;

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch (Exception e)
            {
                Logger.Error("Caught exception trying to serialize object", e);
            }

            return json;
        }

        /// <summary>
        /// Returns null for null or malformed JSON, because the exception Json.NET throws is caught
        /// and logged here.
        /// </summary>
        public static License DeserializeLicense(string json)
        {
            License response = null;
            
            try
            {
                response = JsonConvert.DeserializeObject<License>(json);
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Caught exception trying to deserialize license: {0}", json), e);
            }

            return response;
        }

        /// <summary>
        /// Reads the response from our server to get the OTP activation back, extracting the needed items to create our user credential object
        /// </summary>
        private static UserCredentials ProcessActivationResponse(string jsonResponse, CumulusHost Host)
        {
            if (string.IsNullOrEmpty(jsonResponse))
            {
                Logger.Error("Cannot process activation response. Empty response");
                return null;
            }

            UserCredentials cred = null;

            Logger.Info("Received activation response");
            ActivationResponse activationResponse = DeserializeActivationResponse(jsonResponse);

            // Credentials are built only when the password, auth token, user name and partner ID
            // are all non-empty; any one missing yields null, and the caller maps that to
            // ERROR_DEFAULT.
            if ((activationResponse != null) &&
                !string.IsNullOrEmpty(activationResponse.fw_user_password) &&
                !string.IsNullOrEmpty(activationResponse.zAuthToken) &&
                !string.IsNullOrEmpty(activationResponse.userName) &&
                // IPC4739 extract and check for the username from the response, either username or an email
                !string.IsNullOrEmpty(activationResponse.partnerId))
            {
                cred = new UserCredentials();
                cred.deviceID = LicenseManager.Manager.ProductData.DeviceGUID;
                // Storing the host that accepted the activation sends later token, license and
                // event calls to that same server.
                cred.host = GetActivationHost(Host);
                cred.password = activationResponse.fw_user_password;
                if (!string.IsNullOrEmpty(activationResponse.userName))
                {
                    cred.userName = activationResponse.userName;
                }
                else
                {
                    cred.userName = activationResponse.partnerId;
                }
                cred.AuthToken = activationResponse.zAuthToken;
                cred.ReAuthToken = activationResponse.zReAuthToken;
            }
            else
            {
                if (activationResponse != null)
                {
                    // Both status and its status field are checked for null before use, because a
                    // response may omit either.
                    if (activationResponse.status != null && activationResponse.status.status != null && activationResponse.status.status.Equals("ERROR"))
                    {
                        Logger.Info("Unable to process activation, response ERROR: {0}", activationResponse.status.status_description);
                    }
                    else if (activationResponse.status != null)
                    {
                        // unexpected status type
                        Logger.Info("Unable to process activation, response {0}: {1}", activationResponse.status.status, activationResponse.status.status_description);
                    }
                    // IPC4739 change logging message to indicate that username is being logged
                    Logger.Info("Response usr_pw {0}, user_id {1}, authtok {2}, user {3}, partnerId {4}", 
                                    string.IsNullOrEmpty(activationResponse.fw_user_password) ? "nullOrEmpty" : "Not Null",
                                    activationResponse.fw_user_id,
                                    string.IsNullOrEmpty(activationResponse.zAuthToken) ? "nullOrEmpty" : "Not Null",
                                    activationResponse.userName,
                                    activationResponse.partnerId);
               
                }
                else
                {
                    Logger.Error("Unable to parse activation response");
                }
            }

            return cred;
        }

        /// <summary>
        /// Deserializes an access token.
        /// </summary>
        /// <param name="json">The json access token.</param>
        /// <returns>The access token response.</returns>
        private static AccessTokenResponse DeserializeAccessToken(string json)
        {
            AccessTokenResponse response = null;
            
            try
            {
                response = JsonConvert.DeserializeObject<AccessTokenResponse>(json);
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Caught exception trying to deserialize access token: {0}", json), e);
            }

            return response;

        }

        private static WebStatus DeserializeWebStatus(string json)
        {
            try
            {
                // Only the status object is read here; the same body is deserialized again into
                // the specific response type by the caller.
                return JsonConvert.DeserializeObject<GenericResponse>(json).status;
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Caught exception trying to deserialize access token: {0}", json), e);
                return new WebStatus(e);
            }
        }

        private static CUMULUS_RETURN_CODE EvaluateWebStatus(WebStatus ws)
        {
            try
            {
                // The status name is matched against the enum member names after upper-casing, so
                // "ok" and "OK" both give CUMULUS_RETURN_CODE.OK. A name with no matching member
                // throws and falls to the checks below.
                return (CUMULUS_RETURN_CODE) Enum.Parse(typeof(CUMULUS_RETURN_CODE), ws.status.ToUpper());
            }
            catch (Exception)
            {
                // if the error is invalid user login, return INVALID_OTP
                if ("Invalid User Login details".Equals(ws.status_description) && ws.status.ToUpper().Equals("ERROR"))
                {
                    return CUMULUS_RETURN_CODE.ERROR_INVALID_OTP;
                }
                // OTP already utilized on another device
                if ("You have already activated the maximum number of devices".Equals(ws.status_description))
                {
                    return CUMULUS_RETURN_CODE.ERROR_SEAT_COUNT;
                }
                Logger.Info("Returning default error because status type was unexpected: status={0} status_description={1}", ws.status, ws.status_description);
                return CUMULUS_RETURN_CODE.ERROR_DEFAULT;
            }
        }

        /// <summary>
        /// Sends post request to server and returns response
        /// </summary>
        private static CUMULUS_RETURN_CODE PostData(string server, string postData, string accessToken, 
                                        out string response, out WebStatus status)
        {
            response = null;

            // create the web request and then write the data to the request stream
            using (WebClient data = new WebClient())
            {
                try
                {
                    // 36827:  Allow use of Proxy configuration from Windows OS.
                    data.Proxy = WebRequest.GetSystemWebProxy();

                    data.Headers.Add("Content-Type", "application/json");

                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        // Only calls made after a token exists send this header; the token and
                        // activation requests pass an empty string.
                        data.Headers.Add("Z-ACCESS-TOKEN", accessToken);
                    }

                    // UploadData with no method argument sends a POST. A non-success HTTP status
                    // throws WebException, so the server's error body is not parsed and the code
                    // becomes ERROR_NETWORK_ACCESS.
                    byte[] respData = data.UploadData(server, Encoding.UTF8.GetBytes(postData));
                    response = Encoding.UTF8.GetString(respData);
                    status = DeserializeWebStatus(response);
                    return EvaluateWebStatus(status);
                }
                catch (WebException we)
                {
                    Logger.Error(string.Format("Caught network exception trying to post data to server: {0}", server), we);
                    status = new WebStatus(CUMULUS_RETURN_CODE.ERROR_NETWORK_ACCESS, we);
                    return CUMULUS_RETURN_CODE.ERROR_NETWORK_ACCESS;
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Caught exception trying to post data to server: {0}", server), e);
                    status = new WebStatus(e);
                    return CUMULUS_RETURN_CODE.ERROR_EXCEPTION;
                }
            }
        }

        /// <summary>
        /// Returns null on failure, which GetLicense treats as a parse error whatever code PostData
        /// returned.
        /// </summary>
        private static LicenseCheckResponse DeserializeLicenseResponse(string json)
        {
            LicenseCheckResponse license = null;
            
            try
            {
                license = JsonConvert.DeserializeObject<LicenseCheckResponse>(json);
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Failed to deserialize license response: {0}", json), e);
            }

            return license;
        }

        private static ActivationResponse DeserializeActivationResponse(string json)
        {
            ActivationResponse license = null;
            
            try
            {
                license = JsonConvert.DeserializeObject<ActivationResponse>(json);
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Failed to deserialize activation response: {0}", json), e);
            }

            return license;
        }

        #region HelperURLs

        private static string GetAccessTokenURL(CumulusAPI.UserCredentials c)
        {
            return GetBaseServerURL(c) + "/v1/getAccessToken.php";
        }

        private static string GetRenewAccessTokenURL(CumulusAPI.UserCredentials c)
        {
            return GetBaseServerURL(c) + "/v1/renewAccessToken.php";
        }

        private static string GetLicenseURL(CumulusAPI.UserCredentials c)
        {
            return GetBaseServerURL(c) + "/api/v1/getLicense.htm";
        }

        private static string GetPostClientEventURL(CumulusAPI.UserCredentials c)
        {
            return GetBaseServerURL(c) + "/api/v1/postclientevent.htm";
        }

        /// <summary>
        /// Where the servers are: the program sets these from its settings; the defaults are the
        /// cloud's own.
        /// </summary>
        public static string Scheme = "https";
        /// <summary>
        /// These are read on each call, so values assigned at runtime apply to the next request.
        /// </summary>
        public static string ProductionHost = "cumulus.example";
        public static string StagingHost = "cumulus-stg.example";

        private static string GetActivationHost(CumulusHost Host)
        {
            return (Host == CumulusHost.STAGING) ? StagingHost : ProductionHost;
        }

        private static string GetActivationURL(CumulusHost Host)
        {
            return string.Format("{0}://{1}/{2}", Scheme,
                GetActivationHost(Host),
                "activate.php");
        }

        private static string GetBaseServerURL(UserCredentials credentials)
        {
            if (credentials == null)
            {
                Logger.Error("Cannot calculate base URL without credentials.");
                // An empty base leaves a bare path such as "/v1/getAccessToken.php". The request
                // then fails, and PostData reports that as an error code instead of throwing.
                return string.Empty;
            }

            return string.Format("{0}://{1}", Scheme, credentials.host);
        }
        #endregion HelperURLs

        #endregion Helpers
    }
}
