/*
 * Holds one indicator's uid, name, type and logic strings. Every setter stores the lowercased
 * value, so readers always get lowercase text. A value must be non-null before it is assigned,
 * because ToLower is called on it. The alias for Version in the usings resolves that name to this
 * namespace's Version class rather than System.Version.
 */
using System;
using Version = NGAV.Core.Signatures.Parser.Version;
using NGAV.Core.Signatures.ParserUnsharedFormat;

namespace NGAV.Core.Signatures.Parser
{
    public class ParserIndicatorInfo
    {
        /// <summary>
        /// The value is lowercased on assignment, so two uids that differ only in case are stored
        /// the same way.
        /// </summary>
        public string uid
        {
            get
            {
                return this._uid;
            }
            set
            {
                this._uid = value.ToLower();
            }
        }
        public string name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value.ToLower();
            }
        }
        public string type
        {
            get
            {
                return this._type;
            }
            set
            {
                this._type = value.ToLower();
            }
        }
        public string indicatorLogic
        {
            get
            {
                return this._indicatorLogic;
            }
            set
            {
                this._indicatorLogic = value.ToLower();
            }
        }
        #region private data
        private string _uid;
        private string _name;
        private string _type;
        private string _indicatorLogic;
        #endregion
        /// <summary>
        /// All four strings start out empty rather than null, so reading a property never returns
        /// null on a fresh instance.
        /// </summary>
        public ParserIndicatorInfo()
        {
            _uid = string.Empty;
            _name = string.Empty;
            _type = string.Empty;
            _indicatorLogic = string.Empty;

            uid = string.Empty;
            name = string.Empty;
            type = string.Empty;
            indicatorLogic = string.Empty;

        }
    }
}
