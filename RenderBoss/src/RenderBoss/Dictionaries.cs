/*
 * Declares the shared constants and plain data holders that other code passes around. It has enums
 * for command kinds and send methods, string action names, a response code set whose numbers
 * follow HTTP status codes, and structs that bundle machine, media and render statistics fields.
 * Apart from SingleEntryDictionary's constructor, which adds its one pair, none of these types
 * contains logic. The structs are value types, so any List or FileInfo field in a default instance
 * is null until a caller assigns it.
 */
using QuaviBex;
using RenderBoss.Render_Boss_Classes;
using RenderBoss.Tables;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace RenderBoss
{
    /// <summary>
    /// There are twelve categories with no explicit values, so Auth is 0 and each later member is
    /// one higher. Inserting or reordering members changes the number of every member after it.
    /// </summary>
    public enum CommandType
    {
        Auth,
        Action,
        Settings,
        FolderDictionaryReplace,
        FolderDictionaryMerge,
        Notification,
        MachineInfo,
        MachineInfoTwoWay,
        JobInfo,
        RenderProgress,
        Legacy,
        Other
    }


    /// <summary>
    /// These get implicit values from Auto = 0 to None = 5, so their order fixes their numbers.
    /// </summary>
    public enum SendMethods
    {
        Auto, TcpClient, TcpServer, Web, IO, None
    };



    /// <summary>
    /// From UI > to device
    /// </summary>
    public static class ActionDictionary
    {
        /// <summary>
        /// These are const fields, so each string is compiled into every assembly that uses it, and
        /// changing a value means rebuilding those callers. Every value is a lowercase phrase with
        /// spaces except RestartApp's "restartApp", so exact-match comparisons must keep that
        /// spelling.
        /// </summary>
        public const string CloseTcpConnection = "close tcp connection";
        public const string RequestReconnectionAsClient = "reconnect tcp client";

        public const string RequestJobQueueInfo = "request job queue info";
        public const string RequestJobInfo = "request job info";

        public const string RequestMachineInfo = "request machine info";
        public const string RenderFinishedSound = "play render finished sound";
        public const string RenderErrorSound = "play render error sound";
        public const string RenderWarningSound = "play render warning sound";

        public const string Ping = "ping";
        public const string ReceivePing = "receive ping";
        public const string UpdateAllPings = "update all pings";



        public const string ChangeRenderStatus = "change render status";
        public const string RefreshRenderStatus = "refresh render status";
        public const string RemoveCleanup = "remove cleanup";
        public const string CleanupNow = "cleanup now";
        public const string KillRender = "kill render";
        public const string YieldRender = "yield render";
        public const string StopFile = "stop file";
        public const string StopRender = "stop render";
        public const string RemoveJob = "remove job";
        public const string StopRenderNow = "stop render now";
        public const string StopQueueNow = "stop queue now";
        public const string StopQueue = "stop queue";


        public const string RenegotiateVideoRenders = "renegotiate video renders";





        public const string TurnOn = "turn on";
        public const string TurnOff = "turn off";
        public const string Toggle = "toggle";

        public const string UpdateFileQueue           = "update file queue";

        public const string ExitApp = "exit app";
        public const string RestartApp = "restartApp";



        public const string SetVideoProcessingAlways = "set videos always";
        public const string SetVideoProcessingWhenNeeded = "set videos when needed";
        public const string SetVideoProcessingNever = "set videos never";


        public const string RestartSystem = "restart system";
        public const string ShutdownSystem = "shutdown system";


        public const string RemoveSupportCode = "remove support code";

        public const string RefreshStatus = "refresh status";
        public const string ShowWindow = "show window";


        public const string UpdateApp = "update app";
        public const string UpdateAppNow = "update app now";
        public const string UpdateAeScript = "update aescript";

        public const string CopyLogsToWorkFolder = "copy log";
        public const string ResetLogs = "reset log";
        public const string SendLogs = "send logs";


        public const string RecheckLicense = "recheck license";
        public const string ResetLicense = "reset license";
        public const string ForceMachineLocal = "force machine local";

        public const string UploadSupportFiles = "upload support files";
    }

    /// <summary>
    /// Most details are strings, even frames and lastWriteTime. Only videoPolicy, threads, cpu and
    /// ram are numeric, and ram is a long so it can go beyond int's range.
    /// </summary>
    public struct MachineSharedInfo
    {
        public string name;
        public string nickname;
        public string id;
        public string os;
        public string status;
        public string rendering;
        public string frames;
        public string label;
        public string lastWriteTime;
        public string ip;
        public string localIp;
        public string version;
        public string workFolder;

        public int videoPolicy;
        public int threads;
        public int cpu;
        public long ram;
    }

    /// <summary>
    /// Pairs the list of UpdatedListViewItem entries with a checksum string. In a default instance
    /// both fields are null.
    /// </summary>
    public struct MachineListViewResults
    {
        public List<UpdatedListViewItem> items;
        public string checksum;
    }

    /// <summary>
    /// A single key/value pair, serialised as {"key": value}
    /// </summary>
    public class SingleEntryDictionary<K, V> : Dictionary<K, V>
    {
        /// <summary>
        /// The pair goes in through the inherited Dictionary.Add, so a null key throws
        /// ArgumentNullException. Later Add calls or indexer writes can still grow the dictionary
        /// past one entry.
        /// </summary>
        public SingleEntryDictionary(K key, V value) { Add(key, value); }
    }

    /// <summary>
    /// Ok, BadRequest, Unauthorized and InternalError match their HTTP numbers. Deactivated and
    /// NotConnected take 402 and 403, which HTTP names Payment Required and Forbidden, so standard
    /// HTTP status text will not match these names.
    /// </summary>
    public enum ResponseCode
    {
        Ok = 200,
        BadRequest = 400,
        Unauthorized = 401,
        Deactivated = 402,
        NotConnected = 403,
        InternalError = 500
    }

    /// <summary>
    /// Both lists are null in a default instance, so readers must assign or null-check them before
    /// adding.
    /// </summary>
    public struct MediaNeededLists
    {
        public List<string> mediaMissing;
        public List<string> mediaOffline;
    }

    public struct MediaInfo
    {
        public bool exists;
        public bool notSynced;
        public string filepath;
        public FileInfo fileInfo;
    }

    /// <summary>
    /// Every statistic is already formatted as a string before it is stored. The bool invoke is the
    /// only field that is not text.
    /// </summary>
    public struct UIStatsInfo
    {
        public string secsPerFrameRaw;
        public string secsPerFrameAllMachines;
        public string secsPerFrameThisMachine;
        public string frameCount;
        public string timeElapsed;
        public string estimatedFinish;
        public string remaining;

        public bool invoke;
    }
    /// <summary>
    /// With no access modifier this struct is internal, unlike the public structs above. It keeps
    /// raw numbers (frame number, thread count, average seconds per thread) next to ready-made
    /// display strings.
    /// </summary>
    struct StatsPanelInfo
    {
        public int frameNumber;
        public int threadCount;
        public double averageSecsPerThread;

        public string LastFrameTime;
        public string OverallSecsPerFrame;
        public string AvgSecsPerFramePerThreadTime;
        public string FrameCount;
        public bool isRenderingVideo;
    }


}
