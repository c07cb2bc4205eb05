/*
 * Declares private data holders for the RenderBoss class: a pair of machine lists, a two-value
 * choice of machine scope, and an output precheck result that carries an errors list, a message
 * and a stop flag.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO.Compression;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using QuaviBex;
using ThreadState = System.Threading.ThreadState;

namespace RenderBoss
{
    public partial class RenderBoss : SelfLogging
    {
        #region DataStructures
        private struct BroadcastLists
        {
            public List<RenderMachine> together;
            public List<RenderMachine> individual;
        }
        private enum MachinesToSend
        {
            All,
            Local
        }

        /// <summary>
        /// Because this is a struct holding a List, copies of it share the same errors list.
        /// </summary>
        private struct OutputPrecheckResult
        {
            public List<string> errors;
            public string message;
            public bool stop;
        }
        #endregion DataStructures

    }
}
