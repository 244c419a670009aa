/*
 * Holds a log message as either a localization key with arguments or raw text, and turns it into
 * display text only when Localize is called.
 */
using System;
using TELROTIA.Helpers;

namespace TELROTIA.Services
{
    public class LogMessageEventArgs : EventArgs
    {
        public string? Key { get; }
        public object[] Args { get; }
        public string? Raw { get; }

        /// <summary>
        /// Only the two factories call this, so Key is null exactly when the message is plain text.
        /// </summary>
        private LogMessageEventArgs(string? key, object[] args, string? raw)
        {
            Key = key;
            Args = args;
            Raw = raw;
        }

        public static LogMessageEventArgs Localized(string key, params object[] args)
            => new(key, args, string.Empty);

        public static LogMessageEventArgs Plain(string text)
            => new(null, Array.Empty<object>(), text);

        public string Localize()
        {
            // Plain always sets Raw, so Raw is non-null here.
            if (Key is null)
                return Raw!;

            return Args.Length == 0
                ? Loc.T(Key)
                : Loc.T(Key, Args);
        }
    }
}
