/*
 * Wraps a running BelviLix automation server, reached through COM, behind methods that each take a
 * static lock, require an attached instance, make one server call and pass its result to
 * CheckCOMResult. The constructor tries once to attach to an already running instance, and if that
 * fails the wrappers throw ApplicationException instead of calling the server. While any of the
 * three logging flags is on, each wrapper records a readable form of its call and arguments in
 * mCallTrackerStr. CheckCOMResult then joins that text with the server's last error for logging.
 * Most wrappers turn any non-negative server result into 0 and pass negative results through,
 * while GetVersion returns the raw value.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Reflection;
using log4net;
using System.Xml;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
	public class MagiCOM
	{
        /// <summary>
        /// Static, so it is shared by every MagiCOM instance and server calls from all instances in
        /// the process run one at a time. CheckCOMResult re-enters it through GetLastError, which
        /// works because a C# lock is reentrant on the same thread.
        /// </summary>
        private static object mLockObject = new Object();
		/// <summary>
		/// Assigned only in the constructor and null when attaching failed; IsLoaded and
		/// McComInstanceCreated both test it.
		/// </summary>
		private MagiComSrv.BelviLix mMc;
		/// <summary>
		/// The log4net logger is named after the declaring type, resolved by reflection when the
		/// type is initialized.
		/// </summary>
		protected static readonly ILog mLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private bool mTrackCalls = false;
		private bool mLogEverything = false;
		private bool mLogErrors = true;
		/// <summary>
		/// Written only while a flag is on, so with all flags off it keeps its last text, which is
		/// empty once a setter has turned a flag off.
		/// </summary>
		private string mCallTrackerStr = string.Empty;
		
		//--------------------------------------------------
		//Constructors and finalizer
		//--------------------------------------------------
        public MagiCOM()
        {
            lock (mLockObject)
            {
                try
                {
                    // GetActiveObject looks up an object already registered under this ProgID and
                    // does not start the server; the as cast yields null if the object is not of
                    // the expected interface type.
                    mMc = System.Runtime.InteropServices.Marshal.GetActiveObject("MagiComSrv.BelviLix") as MagiComSrv.BelviLix;
                }
                catch
                {
                    // Any failure, such as no running instance, leaves the wrapper unattached with
                    // no later retry, so a server started afterwards needs a new MagiCOM.
                    mMc = null;
                }
            }
            // Runs outside the lock. When attaching failed it records the "not loaded" text in
            // mCallTrackerStr; its exception is for the wrappers, so construction still succeeds.
            try { CheckLoaded(); } catch (ApplicationException) { }
        }
		//--------------------------------------------------
		//Constructors and finalizer END
		//--------------------------------------------------

		//Getters and setters
		public bool TrackCalls { get{ return mTrackCalls; }
            set
            {
                // Turning any of the three flags off empties the recorded call string, even while
                // another flag keeps recording on.
                if (value == false)
                {
                    mCallTrackerStr = string.Empty;
                }
                mTrackCalls = value;
            }
        }
        public bool LogErrors
        {
            get { return mLogErrors; }
            set
            {
                if (value == false)
                {
                    mCallTrackerStr = string.Empty;
                }
                mLogErrors = value;
            }
        }

        public bool McComInstanceCreated
        {
            get
            {
                return this.mMc != null;
            }
        }

        public bool LogEverything
        {
            get { return mLogEverything; }
            set
            {
                if (value == false)
                {
                    mCallTrackerStr = string.Empty;
                }
                mLogEverything = value;
            }
        }

		//--------------------------------------------------
		//Public Methods
		//--------------------------------------------------
        public bool IsLoaded()
        {
            return (mMc != null);
        }

        private void CheckLoaded()
        {
            if (!IsLoaded())
            {
                // This text is what GetLastCallString returns while no automation instance is
                // attached; a wrapper called then throws with it instead of calling the server.
                mCallTrackerStr = "BelviLix is not loaded";
                // This is an ApplicationException, not a MagiCOMException, so callers catching
                // only the latter will not catch it.
                throw new ApplicationException(mCallTrackerStr);
            }
        }

        public string GetLastCallString()
        {
            return mCallTrackerStr;
        }

        public string GetLastError()
        {
            // When called from CheckCOMResult the lock is already held by the same thread, so this
            // nested lock does not block.
            lock (mLockObject)
            {
                CheckLoaded();

                return mMc.getLastError();
            }
        }

        public int GetVersion()
        {
            lock (mLockObject)
            {
                CheckLoaded();

                // Unlike the other wrappers the raw value is returned, so a version number such as
                // 7 comes back as 7 rather than 0.
                int result = mMc.getVersion();
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int getVersion()");
                }
                // The call string is recorded before this check so the log line built there names
                // the call that just ran.
                CheckCOMResult(result);

                return result;
            }
        }

        public int GetPartAtt(string PartHandle, string AttName, out string AttrValue)
        {
            AttrValue = "";
            lock (mLockObject)
            {
                CheckLoaded();

                // The wrapper assigns AttrValue before taking the lock; the server call then
                // overwrites it.
                int result = mMc.getPartAtt(PartHandle, AttName, out AttrValue);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    // The out value is formatted after the call, so the recorded text shows what
                    // the server returned.
                    mCallTrackerStr = string.Format("int getPartAtt ( '{0}', '{1}', out '{2}' )", PartHandle, AttName, AttrValue);
                }
                CheckCOMResult(result);

                // Example: a server result of 3 gives the caller 0 and a result of -2 gives -2, so
                // callers can only test for a negative result and any positive detail is dropped.
                return (result >= 0) ? 0 : result;
            }
        }

        public int SetPartAtt(string PartHandle, string AttName, string AttrValue)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.setPartAtt(PartHandle, AttName, AttrValue);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int setPartAtt ( '{0}', '{1}', '{2}' )", PartHandle, AttName, AttrValue);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int GetPartAttPoint(string PartHandle, string AttName, out double x, out double y, out double z)
        {
            // All three coordinates start at zero before the lock is taken; the server call then
            // writes them.
            x = 0;
            y = 0;
            z = 0;

            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.getPartAttPoint(PartHandle, AttName, out x, out y, out z);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int getPartAttPoint ( '{0}', '{1}', out {2}, out {3}, out {4} )", PartHandle, AttName, x, y, z);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int SetPartAttPoint(string PartHandle, string AttName, double x, double y, double z)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.setPartAttPoint(PartHandle, AttName, x, y, z);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int setPartAttPoint ( '{0}', '{1}', out {2}, out {3}, out {4} )", PartHandle, AttName, x, y, z);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int GetPartAttDouble(string PartHandle, string AttName, out double AttrValue)
        {
            AttrValue = 0;
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.getPartAttDouble(PartHandle, AttName, out AttrValue);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int getPartAttDouble ( '{0}', '{1}', out '{2}' )", PartHandle, AttName, AttrValue);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int SetPartAttDouble(string PartHandle, string AttName, double AttrValue)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.setPartAttDouble(PartHandle, AttName, AttrValue);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int setPartAttDouble ( '{0}', '{1}', out '{2}' )", PartHandle, AttName, AttrValue);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int CreatePart(string XmlParams, out string PartHandle)
        {
            PartHandle = "";
            lock (mLockObject)
            {
                CheckLoaded();

                // PartHandle receives whatever handle text the server writes; the preset empty
                // string is only its value before the call.
                int result = mMc.createPart(XmlParams, out PartHandle);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int createPart ( '{0}', out '{1}' )", XmlParams, PartHandle);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int SelectPart(string XmlParams, out string HandleList)
        {
            HandleList = "";
            lock (mLockObject)
            {
                CheckLoaded();

                // HandleList is passed through as the server returns it; this wrapper does no
                // splitting or parsing.
                int result = mMc.selectPart(XmlParams, out HandleList);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int selectPart ( '{0}', out '{1}' )", XmlParams, HandleList);
                }
                CheckCOMResult(result);


                return (result >= 0) ? 0 : result;
            }
        }

        public int CreateConnectionStub(string XmlParams, out string PartHandle)
        {
            PartHandle = "";
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.createConnectionStub(XmlParams, out PartHandle);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int createConnectionStub ( '{0}', out '{1}' )", XmlParams, PartHandle);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int SetBinVariableSize(int IVar, int SizeInBytes)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                // Size, data and free calls all identify the binary variable by the same IVar
                // number; this wrapper only forwards the values without checking them.
                int result = mMc.setBinVariableSize(IVar, SizeInBytes);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int setBinVariableSize ( {0}, {1} )", IVar, SizeInBytes);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;

            }
        }

        public int SetBinVariableData(int IVar, int OffsetInBytes, string HexData)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.setBinVariableData(IVar, OffsetInBytes, HexData);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    // Example: a 40-character HexData is recorded as its first 32 characters
                    // followed by '...', a shorter one is shown whole, still with '...', and null
                    // formats as an empty string.
                    string hexPreview = (HexData != null && HexData.Length > 32) ? HexData.Substring(0, 32) : HexData;
                    mCallTrackerStr = string.Format("int setBinVariableData ( {0}, {1}, '{2}...' )", IVar, OffsetInBytes, hexPreview);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int FreeBinVariable(int IVar)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                // Like the other wrappers, a negative result from freeing is returned to the
                // caller.
                int result = mMc.freeBinVariable(IVar);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int freeBinVariable ( {0} )", IVar);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int ManageProductData(string XmlParams)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.manageProductData(XmlParams);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int manageProductData ( '{0}' )", XmlParams);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int ErasePart(string XmlParams)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.erasePart(XmlParams);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int erasePart ( '{0}' )", XmlParams);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int MovePart(string XmlParams)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.movePart(XmlParams);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int movePart ( '{0}' )", XmlParams);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int ManageCalculationDatabase(string XmlParams, out string XMLResults)
        {
            XMLResults = "";
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.manageCalculationDatabase(XmlParams, out XMLResults);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    // The full XMLResults text goes into the call string, so large results produce
                    // equally long log lines.
                    mCallTrackerStr = string.Format("int manageCalculationDatabase ( '{0}', out '{1}' )", XmlParams, XMLResults);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }
        public int SelectProduct(string XmlParams)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                int result = mMc.selectProduct(XmlParams);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int SelectProduct ( '{0}' )", XmlParams);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }

        public int Calculate(string XmlParams)
        {
            lock (mLockObject)
            {
                CheckLoaded();

                // Same pattern as the other XML-parameter wrappers: one server call under the
                // lock, then the result check, with non-negative results reduced to 0.
                int result = mMc.calculate(XmlParams);
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int calculate ( '{0}' )", XmlParams);
                }
                CheckCOMResult(result);

                return (result >= 0) ? 0 : result;
            }
        }
        //--------------------------------------------------
        //Public Methods END
        //--------------------------------------------------
        //--------------------------------------------------
        //Private Methods
        //--------------------------------------------------
        private void CheckCOMResult(int err)
        {
            // The last error is fetched after every call, successful or not, and this goes through
            // CheckLoaded and the lock again.
            string lastErr = GetLastError();
            // Example: call string int erasePart ( 'x' ), err -1 and last error L give int
            // erasePart ( 'x' ) return -1. L
            string errStr = mCallTrackerStr + " return " + err + ". " + lastErr;
            // Error level is used only for negative results with LogErrors on; otherwise
            // LogEverything logs at info level, which includes negative results while LogErrors is
            // off.
            if (mLogErrors && err < 0)
            {
                mLog.Error(errStr);
            }
            else if (mLogEverything)
            {
                mLog.Info(errStr);
            }

            // A readable message is built only for negative results while LogErrors is on.
            if (err < 0 && mLogErrors)
            {
                string errMsg = string.Empty;
                if(errStr != null)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        // If the last-error text is not well-formed XML, LoadXml throws, the catch
                        // below swallows it and errMsg stays empty.
                        doc.LoadXml(lastErr);
                        XmlNodeList nodes = doc.GetElementsByTagName("ErrorMsg");
                        foreach (XmlNode node in nodes)
                        {
                            if (errMsg.Length > 0)
                            {
                                errMsg = errMsg + "\n";
                            }
                            // Every ErrorMsg element's text is joined with newlines, so elements A
                            // and B give A, a newline, then B.
                            errMsg = errMsg + node.InnerText;
                        }
                    }
                    catch
                    {
                        //Do nowt
                    }
                }
                if (errMsg == string.Empty)
                {
                    // When no ErrorMsg text was found, the message falls back to the full log line
                    // built above.
                    errMsg = errStr;
                }

                new MagiCOMException(errMsg, err, lastErr, mCallTrackerStr);
            }
        }
    }
}
