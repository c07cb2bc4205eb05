/*
 * Base class giving subclasses logging methods whose default channel is named after the runtime
 * type. For example, a RenderProgressCalculator logs to "RenderProgressCalculator" and its debug
 * lines to "Debug RenderProgressCalculator" unless a channel has been set. Every method returns
 * null.
 */
using QuaviBex;
using System;

namespace RenderBoss
{
    public class SelfLogging
    {

        /// <summary>
        /// While null, the getter below falls back to the runtime type's name, so each subclass
        /// gets its own channel without setting one.
        /// </summary>
        string _logChannel = null;

        string logChannel
        {
            get
            {
                if (_logChannel == null)
                    return GetType().Name;
                return _logChannel;
            }
            set => _logChannel = value;
        }

        string _logDebug = null;

        string debugChannel
        {
            get
            {
                if (_logDebug == null)
                    return "Debug "+ GetType().Name;
                return _logDebug;
            }
            set => _logDebug = value;
        }
        /// <summary>
        /// Writes to the given channel, or to the type-named channel when none is passed.
        /// </summary>
        internal string Log(string txt, string channel = null)
        {
            if (channel == null)
                channel = logChannel;

            Logger.Add(txt, channel, false);
            return null;
        }

        internal string LogDebug(string txt)
        {
            Logger.Add(txt, debugChannel, false);
            return null;
        }

        /// <summary>
        /// Static, so it always goes through Logger's error path and never uses either channel.
        /// </summary>
        internal static string LogError(Exception E, string txt, bool printTrace = true, bool printInnerExceptions = false)
        {
            Logger.LogError(E, txt, printTrace, printInnerExceptions);
            return null;
        }
        
    }
}
