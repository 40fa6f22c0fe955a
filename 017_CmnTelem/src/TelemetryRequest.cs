/*
 * Data contract for one telemetry record sent as XML. Callers fill generic numbered string and int
 * fields plus identity fields. ToString first cuts over-long string fields to fixed limits and
 * writes the shortened values back into the object, then serializes it under the root element
 * request with no namespace. The hmac value is computed on demand from organizational_identifier
 * and unique_client unless one was set explicitly. TelemetryResponse is the matching contract for
 * the server's reply, read by DatalakeAPI.
 */
using System;

using System.Text;

using System.Xml.Serialization;
using System.Runtime.Serialization;

using System.Security.Cryptography;
using DradeTia;

namespace CmnTelem
{    
    #region --------------TelemetryRequest---------------
    /// <summary>
    /// The contract name makes the root element request, and the empty namespace leaves the
    /// serialized elements without one.
    /// </summary>
    [DataContract(Name = "request", Namespace = "")]
    public class TelemetryRequest : ICloneable
    {        
        /// <summary>
        /// Default identity values; each can be replaced through its property, and DatalakeSink
        /// leaves all three out of the dltel arguments.
        /// </summary>
        private string _organizational_identifier = "EvnoNiaForPC";

        private string _ck = "CK-EvnoNia";

        private string _protocol_version = "1.0";

        /// <summary>
        /// Limits applied in ToString: 4000 for meta_data1, meta_data2 and str_field4 to
        /// str_field10, 2000 for str_field1 to str_field3, and 250 for organizational_identifier
        /// and list_of_files.
        /// </summary>
        private int maxFieldLengthLimit = 4000;

        private int medFieldLengthLimit = 2000;

        private int minFieldLengthLimit = 250;
        /// <summary>
        /// EmitDefaultValue = false drops the element when the value is null, so an unset string
        /// field produces no XML element at all.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string organizational_identifier
        {
            get
            {
                return _organizational_identifier;
            }
            set
            {
                _organizational_identifier = value;
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string ck
        {

            get
            {
                return _ck;
            }

            set
            {
                _ck = value;
            }
        }
        [DataMember(EmitDefaultValue = false)]
        public string protocol_version
        {
            get
            {
                return _protocol_version;
            }

            set
            {
                _protocol_version = value;
            }
        }

        /// <summary>
        /// Explicitly assigned value; while it is null, the getter computes a new one on every
        /// read.
        /// </summary>
        private string _hmac;

        [DataMember(EmitDefaultValue = false)]
        public string hmac
        {

            get
            {
                // An assigned value, including one filled in when a request is deserialized, takes
                // precedence over the computed one.
                if (_hmac != null)
                    return _hmac;

                // The result follows the current organizational_identifier and unique_client, so
                // changing either changes it; a null unique_client leaves nothing after the
                // underscore.
                return CalculateHMACMD5("HMAC_KEY_PLACEHOLDER", this.organizational_identifier + "_" + this.unique_client);
            }


            set
            {
                _hmac = value;
            }

        }

        [DataMember(EmitDefaultValue = false)]
        public string unique_client { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string client_version { get; set; }
        /// <summary>
        /// Int members lack EmitDefaultValue = false, so they are always serialized, as 0 when
        /// unset.
        /// </summary>
        [DataMember()]
        public int type { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string list_of_files { get; set; }        

        [DataMember()]
        public int int_field1 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string str_field1 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string str_field2 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string str_field3 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string str_field4 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field5 { get; set; }

        [DataMember()]
        public int int_field2 { get; set; }

        [DataMember()]
        public int int_field3 { get; set; }

        [DataMember()]
        public int int_field4 { get; set; }

        [DataMember()]
        public int int_field5 { get; set; }

        [DataMember()]
        public int int_field6 { get; set; }

        [DataMember()]
        public int int_field7 { get; set; }

        [DataMember()]
        public int int_field8 { get; set; }

        [DataMember()]
        public int int_field9 { get; set; }

        [DataMember()]
        public int int_field10 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string str_field6 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string str_field7 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string str_field8 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string str_field9 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field10 { get; set; }


        [DataMember(EmitDefaultValue = false)]
        public string meta_data1 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string meta_data2 { get; set; }



        /// <summary>
        /// Changes the object as well as formatting it: each over-long field is replaced by its
        /// prefix, so a later read of str_field4 returns at most 4000 characters.
        /// </summary>
        public override string ToString()
        {
            if (meta_data1.ToSafeString().Length > maxFieldLengthLimit)
            {
                meta_data1 = meta_data1.Substring(0, maxFieldLengthLimit);
            }

            if (meta_data2.ToSafeString().Length > maxFieldLengthLimit)
            {
                meta_data2 = meta_data2.Substring(0, maxFieldLengthLimit);
            }
            
            // A 2500-character str_field1 is cut to its first 2000 characters, while a
            // 2500-character str_field4 stays whole because its limit is 4000.
            if (str_field1.ToSafeString().Length > medFieldLengthLimit)
            {
                str_field1 = str_field1.Substring(0, medFieldLengthLimit);
            }

            if (str_field2.ToSafeString().Length > medFieldLengthLimit)
            {
                str_field2 = str_field2.Substring(0, medFieldLengthLimit);
            }

            if (str_field3.ToSafeString().Length > medFieldLengthLimit)
            {
                str_field3 = str_field3.Substring(0, medFieldLengthLimit);
            }

            if (str_field4.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field4 = str_field4.Substring(0, maxFieldLengthLimit);
            }

            if (str_field5.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field5 = str_field5.Substring(0, maxFieldLengthLimit);
            }

            if (str_field6.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field6 = str_field6.Substring(0, maxFieldLengthLimit);
            }

            if (str_field7.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field7 = str_field7.Substring(0, maxFieldLengthLimit);
            }

            if (str_field8.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field8 = str_field8.Substring(0, maxFieldLengthLimit);
            }

            if (str_field9.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field9 = str_field9.Substring(0, maxFieldLengthLimit);
            }

            if (str_field10.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field10 = str_field10.Substring(0, maxFieldLengthLimit);
            }

            // Cut before serialization, so the hmac getter, read while serializing, hashes the
            // shortened identifier.
            if (organizational_identifier.ToSafeString().Length > minFieldLengthLimit)
            {
                organizational_identifier = organizational_identifier.Substring(0, minFieldLengthLimit);
            }

            if (list_of_files.ToSafeString().Length > minFieldLengthLimit)
            {
                list_of_files = list_of_files.Substring(0, minFieldLengthLimit);
            }


            // Runs only after all truncation; DatalakeAPI maps a SerializationException from here
            // to SerializationFailure.
            return XMLUtils.DataContractSerialize<TelemetryRequest>(this, false);                            
        }
       

        /// <summary>
        /// MemberwiseClone copies every field, including an assigned hmac, so setting a property on
        /// the clone leaves the original unchanged.
        /// </summary>
        public TelemetryRequest Clone() 
        {
            return (TelemetryRequest)this.MemberwiseClone();
        }

        /// <summary>
        /// Explicit ICloneable implementation that returns the typed clone as object.
        /// </summary>
        object System.ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// HMAC-MD5 of the UTF-8 message bytes under the UTF-8 key bytes, returned as Base64; the
        /// 16-byte hash always gives a 24-character string.
        /// </summary>
        private string CalculateHMACMD5(string key, string message)        
        {
            HMACMD5 hmac = new HMACMD5(UTF8Encoding.UTF8.GetBytes(key));

            return Convert.ToBase64String(hmac.ComputeHash(UTF8Encoding.UTF8.GetBytes(message)));
        }
    }
    #endregion

    #region --------------TelemetryResponse---------------
    /// <summary>
    /// Reply contract read by DatalakeAPI.HandleResponse, which accepts only status SUCCESS and
    /// logs description on rejection.
    /// </summary>
    [DataContract(Name = "response", Namespace = "")]
    class TelemetryResponse
    {
        [DataMember(Name = "description")]
        public string description { get; set; }

        [DataMember(Name = "status")]
        public string status { get; set; }
    }
    #endregion    
}
