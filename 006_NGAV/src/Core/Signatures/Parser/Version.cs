/*
 * Describes which engine a signature applies to, with a minimum and a maximum numeric version, and
 * formats them as text. The engine name is stored lowercased.
 */
using System;

namespace NGAV.Core.Signatures.Parser
{
    public class Version
    {
        public string engine
        {
            get
            {
                return _engine;
            }
            set
            {
                _engine = value.ToLower();
            }
        }
        public double min
        {
            get;
            set;
        }
        public double max
        {
            get;
            set;
        }

        private string _engine;

        public Version()
        {
            engine = string.Empty;
            _engine = string.Empty;
            min = 0;
            max = 0;
        }

        /// <summary>
        /// The verbatim string keeps its line breaks and indentation, so the text spans three
        /// lines. min and max are formatted with the current culture.
        /// </summary>
        public override string ToString()
        {
            return string.Format(@"
                            Engine: {0}, 
                            Min: {1}, 
                            Max: {2}", engine, min, max);

        }
    }
}
