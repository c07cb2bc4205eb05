/*
 * Exception that carries a restart flag and a type label, defaulting to no restart and "Exit".
 */
using System;

namespace RenderBoss
{
    internal class ExitException : Exception
    {
        internal bool restart = false;
        internal string type = "Exit";
        Exception E = null;
        internal ExitException(Exception original)
        {
            E = original;
        }
    }
}
