/*
 * Steps through a string one character at a time, tracking whether the current character follows
 * an unescaped backslash.
 */
using System;

namespace WeldeVel.ThreatEmulation.Infrastructure.NetworkHelpers
{
    public class StringWalker
    {
        private readonly string s;
        public int Index { get; private set; }
        public bool IsEscaped { get; private set; }
        public char CurrentChar { get; private set; }

        public StringWalker(string s)
        {
            this.s = s;
            Index = -1;
        }

        /// <summary>
        /// Index starts at -1, so the first call lands on 0; an empty string returns false at once,
        /// and the end returns false without changing state. IsEscaped comes from the previous
        /// character: in a\"b the quote is escaped; in \\x the second backslash is, x is not.
        /// </summary>
        public bool MoveNext()
        {
            if (Index == s.Length - 1)
                return false;

            if (!IsEscaped)
                IsEscaped = CurrentChar == '\\';
            else
                IsEscaped = false;

            Index += 1; CurrentChar = s[Index];
            return true;
        }
    }
}
