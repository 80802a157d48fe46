/*
 * Wraps one MagiCOM channel in a lazily created shared instance and turns plug-in requests into
 * calls on it. Part and project attributes are read and written through path strings, such as
 * XPath-like paths and Count(...) expressions. Values are parsed with a TypeConverter on read, and
 * sent as invariant-culture text or as three doubles on write. Part creation, selection, move,
 * erase and product-data requests are built as XML in a StringBuilder through an XmlWriter, then
 * flushed and passed to a single MagiCOM call whose text result is returned. Binary payloads are
 * first uploaded into numbered binary variables as hex text, then referenced by index, then freed
 * after the consuming call; indices 0 and 1 are reused across methods.
 */
using BelviLix.Plugins.AutoCAD.BL.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Media3D;
using System.Xml;
namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    /**
     * Implements access functions to MagiCOM.
     * MagiCOM handles calls from other BelviLix plug-ins and makes it simple to read and modify BelviLix project data.
     */
    public class MagiComUtils
    {
        /// <summary>
        /// Holds the function-name strings that CreateConnectionStub compares FunctionName against
        /// with ordinal string equality. The caller's FunctionName is written to Function/Name
        /// unchanged, so any text is accepted there. Only these names, plus the literal
        /// "HeatingDevice" tested in CreateConnectionStub, unlock the optional flow, pressure,
        /// heating and sound elements.
        /// </summary>
        public class ConnectionStub_FunctionalType
        {
            public static readonly string Fan               = "Fan";
            public static readonly string DuctworkRoot      = "DuctworkRoot";
            public static readonly string Pump              = "Pump";
            public static readonly string PipeworkRoot      = "PipeworkRoot";
            public static readonly string Plug              = "Plug";
            public static readonly string TerminalDevice    = "TerminalDevice";
            public static readonly string WaterDevice       = "WaterDevice";
            public static readonly string Radiator          = "Radiator";
            public static readonly string HotColdWaterJoint = "HotColdWaterJoint";
            public static readonly string HotCircWaterJoint = "HotCircWaterJoint";
            public static readonly string NBranch           = "NBranch";
            public static readonly string Component         = "Component";
            public static readonly string GasDevice         = "GasDevice"; 
        }

        /// <summary>
        /// The MagiCOM channel every member of this class goes through; it is assigned only in the
        /// constructor, so an existing wrapper keeps the same channel for its whole life.
        /// </summary>
        private MagiCOM mc;

        /// <summary>
        /// Static shared wrapper handed out by GetMagiComUtilsInstance. All callers share this one
        /// MagiCOM channel and its TrackCalls, LogErrors and LogEverything flags until the accessor
        /// replaces it.
        /// </summary>
        private static MagiComUtils mMagiComUtils;

        //
        // Core definitions
        //

        /**
         * Get part attribute using given XPath.
         *    _handle: AutoCAD object handle
         *    _name: Path to the attribute       
         */
        public T GetPartAttribute<T>(string _handle, string _name)
        {
            // Falls back to default(T): 0 for numeric types, null for string and other reference
            // types, and (0,0,0) for Point3D. Callers therefore cannot tell a missing attribute
            // from a stored zero unless they use the three-argument overload.
            return GetPartAttribute<T>(_handle, _name, default(T));
        }

        /**
         * Get part attribute using given XPath.
         *    _handle: AutoCAD object handle
         *    _name: Path to the attribute
         *    _default_value: If the attribute can't be found, return this         
         */
        public T GetPartAttribute<T>(string _handle, string _name, T _default_value)
        {
            string value;
            // A zero return from GetPartAtt is treated as success. Any other code skips conversion
            // and yields the default, so a missing attribute and a failed call look the same to
            // callers.
            if (mc.GetPartAtt(_handle, _name, out value) == 0)
            {
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
                if (converter != null)
                {
                    // Parsing uses the invariant culture, so "12.5" reads as 12.5 on any machine
                    // locale. A read that succeeds but returns text the converter cannot parse
                    // raises the converter's exception instead of returning the default.
                    return (T)converter.ConvertFromInvariantString(value);
                }
            }

            return _default_value;
        }

        /**
         * Set part attribute.
         *    _handle: AutoCAD object handle
         *    _name: Path to the attribute
         *    _value: New value of the attribute
         * Returns zero if everything is OK.
         */
        public int SetPartAttribute<T>(string _handle, string _name, T _value)
        {
            int result = -1;
            // Points and vectors go through the three-double call so each coordinate arrives as a
            // number; every other type is sent as its invariant-culture text, the form that
            // GetPartAttribute reads back.
            if (_value is System.Windows.Media.Media3D.Point3D)
            {
                System.Windows.Media.Media3D.Point3D p = (System.Windows.Media.Media3D.Point3D)(object)_value;
                result = mc.SetPartAttPoint(_handle, _name, p.X, p.Y, p.Z);
            }
            else if (_value is System.Windows.Media.Media3D.Vector3D)
            {
                System.Windows.Media.Media3D.Vector3D v = (System.Windows.Media.Media3D.Vector3D)(object)_value;
                result = mc.SetPartAttPoint(_handle, _name, v.X, v.Y, v.Z);
            }
            else
            {
                // Convert.ToString with the invariant culture turns 0.5 into "0.5" and 1 into "1",
                // and it turns a null string into "". That is the text GetPartAttribute parses
                // back on the next read.
                result = mc.SetPartAtt(_handle, _name, Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture));
            }

            return result;
        }

        //
        // Binary variables
        //

        /**
         * Copy file or memory block to the BelviLix binary variable
         *    ivar: Binary variable index
         *    file: File name or data array of bytes         
         */
        public int BinVariableSetData(int ivar, Stream data_stream)
        {
            // All zero source is also OK.
            int result = -1;

            // The variable is sized from the stream's full Length before any data is sent, so
            // Length must fit in an int. An empty stream sizes the variable to zero, skips the
            // loop and returns 0.
            mc.SetBinVariableSize(ivar, (int)data_stream.Length);

            byte[] data_buffer = new byte[8192];
            int data_length = (int)data_stream.Length;
            int data_offset = 0;
            // Data goes in chunks of up to 8192 bytes at increasing offsets. For example, a
            // 20,000-byte stream is sent as 8192 bytes at offset 0, 8192 at offset 8192 and 3616
            // at offset 16384. A Read that returns 0 also ends the loop, so a stream that yields
            // fewer bytes than Length stops instead of repeating.
            while (data_length > 0)
            {
                int bytes = data_stream.Read(data_buffer, 0, data_buffer.Length);
                if (bytes <= 0) break;

                StringBuilder inBuf = new StringBuilder();
                for (int i = 0; i < bytes; i++)
                    inBuf.Append(string.Format("{0:X2}", data_buffer[i]));

                result = mc.SetBinVariableData(ivar, data_offset, inBuf.ToString());
                // The first chunk that MagiCOM rejects stops the upload and its code is returned
                // at once; the bytes already sent are not undone here.
                if (result != 0) return result;

                data_offset += bytes;
                data_length -= bytes;                
            }
            // Reaching this point means every chunk call returned 0.
            return 0;
        }


        public int BinVariableSetData(int ivar, string filename)
        {
            // The file is opened read-only and disposed whether the upload returns or throws; the
            // upload's return code passes straight through.
            using (FileStream input_stream = File.OpenRead(filename))
            {
                return BinVariableSetData(ivar, input_stream);
            }
        }

        public int BinVariableFree(int ivar)
        {
            return mc.FreeBinVariable(ivar);
        }

        /**
         * Return access to MagiCOM.
         */
        private MagiComUtils()
        {
            // Every construction opens a new MagiCOM object. The constructor is private, and the
            // only place that calls it is GetMagiComUtilsInstance.
            this.mc = new MagiCOM();
        }

        /**
         * Return the shared instance, creating a new one if there is none or its MagiCOM instance is not created.
         */
        public static MagiComUtils GetMagiComUtilsInstance()
        {
            // A new wrapper replaces the shared one when none exists, its channel is null, or the
            // channel reports McComInstanceCreated as false. Callers still holding the old
            // reference keep using the old channel. Debug flags set on the old channel are not
            // copied to the new one.
            if (mMagiComUtils == null || (mMagiComUtils.mc == null) || (!mMagiComUtils.mc.McComInstanceCreated))
            {
                mMagiComUtils = new MagiComUtils();
            }

            return mMagiComUtils;
        }

        /**
         * Returns the version number of MagiCOM.
         * -1 if not able to do communication with MagiCOM.
         */
        public int GetVersion()
        {
            return mc.GetVersion();
        }

        //
        // Debugging
        //

        /**
         * Makes the BelviLix plug-in track all OMC calls. Use it to generate test data.
         */
        public bool TrackCalls
        {
            get { return mc.TrackCalls; }
            set { mc.TrackCalls = value; }
        }

        /**
         * Makes the BelviLix plug-in display error messages as they occur.
         */
        public bool LogErrors
        {
            get { return mc.LogErrors; }
            set { mc.LogErrors = value; }
        }

        /**
         * Makes the BelviLix plug-in log every MagiCOM call that is made.
         */
        public bool LogEverything
        {
            get { return mc.LogEverything; }
            set { mc.LogEverything = value; }
        }

        /**
         * Returns a log-string of the last MagiCOM call.
         */
        public string GetLastCallString()
        {
            return mc.GetLastCallString();
        }

        /**
         * Returns the error message of the last MagiCOM call.
         */
        public string GetLastError()
        {
            return mc.GetLastError();
        }

        //
        // High-level functions
        //

        /**
         * CreateConnectionStub
         * Create product data for connection stub and return its AutoCAD handle.
         * FunctionName is one of the predefined functional types, for example the string GetMagiComUtilsInstance().ConnectionStub_FunctionalType.Fan
         */
        private int WriteConnectionStubConnections(ref XmlWriter xmlw, ref IEnumerable<IBelviLixConnectionStub> Connections)
        {
            // A null sequence writes nothing and returns 0. A non-null but empty sequence still
            // writes an empty Connections element and also returns 0. CreateConnectionStub treats
            // a 0 from either case as a missing connection and throws.
            if (Connections == null) return 0;

            int num_connections_written = 0;

            xmlw.WriteStartElement("Connections");

            foreach(IBelviLixConnectionStub conn in Connections)
            {
                // Each item becomes one Connection element. Position, Direction and Normal each
                // wrap a WCS child holding the NPVtoString text of that vector, followed by the
                // shape and its size elements.
                xmlw.WriteStartElement("Connection");

                xmlw.WriteStartElement("Position");
                xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(conn.Position));
                xmlw.WriteEndElement();

                xmlw.WriteStartElement("Direction");
                xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(conn.Direction));
                xmlw.WriteEndElement();

                xmlw.WriteStartElement("Normal");
                xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(conn.Normal));
                xmlw.WriteEndElement();

                xmlw.WriteStartElement("Shape");
                xmlw.WriteElementString("ID", conn.ShapeID.ToString());
                xmlw.WriteEndElement();

                // Shape 0 carries a Diameter, and shape 1 carries a Width and a Height. The size
                // elements sit beside Shape inside Connection, not inside Shape itself.
                if (conn.ShapeID == 0/*CIRCULAR*/)
                {
                    xmlw.WriteElementString("Diameter", TypeConversion.NPVtoString(conn.Diameter));
                }
                else if (conn.ShapeID == 1/*RECTANGULAR*/)
                {
                    xmlw.WriteElementString("Width", TypeConversion.NPVtoString(conn.Width));
                    xmlw.WriteElementString("Height", TypeConversion.NPVtoString(conn.Height));
                }
                else
                {
                    ApplicationException ae = new ApplicationException("CreateConnectionStub: Unknown shape id = " + conn.ShapeID.ToString());
                }

                xmlw.WriteEndElement();

                // The count grows once per item whatever its shape, so the return value equals the
                // number of Connection elements written.
                ++num_connections_written;
            }

            xmlw.WriteEndElement();

            return num_connections_written;
        }

        /// <summary>
        /// Builds one CreateConnectionStub XML request and sends it to MagiCOM, returning the text
        /// MagiCOM puts in the out parameter. Function name, System ID and Connections are always
        /// written; every other element depends on FunctionName and on the value passing its
        /// threshold. A ParentHandle that AcadHandlesList.IsRealAcadHandle rejects is left out, and
        /// an empty CustomPartType is left out. The -1 convention for unused numbers works because
        /// each threshold test rejects negatives. For example, WaterDevice with Qv_set_ls = -1
        /// writes no Qv_Set.
        /// </summary>
        public string CreateConnectionStub(string FunctionName, string ParentHandle,
            int SystemID,
            int SystemTypeID, /* This one can be -1 if unused */
            string CustomPartType,  /* This one can be empty if unused */
            double Qv_set_ls, /* These five values can be -1 if not used for the functional type in question */
            double Dp_set_Pa,
            double DpCurve_Qv_ls,
            double DpCurve_dp_Pa,
            double P_Heating_W,
            IEnumerable<double> SoundGeneration_dB, /* Eight values or null */
            IEnumerable<double> SoundAttenuation_dB,
            IEnumerable<IBelviLixConnectionStub> Connections) /* 1..N BelviLixConnectionStubs in a collection of any kind */
        {
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);

            xmlw.WriteStartElement("CreateConnectionStub");

            xmlw.WriteStartElement("Function");
            xmlw.WriteElementString("Name", FunctionName);
            xmlw.WriteEndElement();

            /* Optional */
            if (AcadHandlesList.IsRealAcadHandle(ParentHandle))
                xmlw.WriteElementString("ParentPart", ParentHandle);

            // System/ID is always written. Type/ID is added only when SystemTypeID is zero or
            // above, so the -1 sentinel omits the Type element entirely.
            xmlw.WriteStartElement("System");
            xmlw.WriteElementString("ID", SystemID.ToString());
            if (SystemTypeID >= 0)
            {
                xmlw.WriteStartElement("Type");
                xmlw.WriteElementString("ID", SystemTypeID.ToString());
                xmlw.WriteEndElement();
            }
            xmlw.WriteEndElement();

            /* Optional */
            if (!String.IsNullOrEmpty(CustomPartType))
                xmlw.WriteElementString("CustomPartType", CustomPartType);

            // Only TerminalDevice, Radiator, "HeatingDevice" and WaterDevice can carry a set flow.
            // Every other function name ignores Qv_set_ls altogether.
            if (FunctionName == ConnectionStub_FunctionalType.TerminalDevice   ||
                FunctionName == ConnectionStub_FunctionalType.Radiator        ||
                FunctionName == "HeatingDevice"   ||
                FunctionName == ConnectionStub_FunctionalType.WaterDevice)
            {
                if (FunctionName == ConnectionStub_FunctionalType.TerminalDevice ||
                    FunctionName == ConnectionStub_FunctionalType.Radiator      ||
                    FunctionName == "HeatingDevice")
                {
                    // The three device kinds pass their flow through TypeConversion.Clamp with the
                    // bounds 0.000010 and 99999.0. WaterDevice is not clamped, so a value below
                    // the threshold, such as -1, simply drops the element.
                    Qv_set_ls = TypeConversion.Clamp(Qv_set_ls, 0.000010, 99999.0);
                }

                // The comparison is inclusive, so exactly 0.000010 l/s is still written.
                if (Qv_set_ls >= 0.000010) // Optional
                {
                    xmlw.WriteStartElement("Qv_Set");
                    xmlw.WriteElementString("ls", TypeConversion.NPVtoString(Qv_set_ls));
                    xmlw.WriteEndElement();
                }
            }

            // The list of functions that accept a set pressure drop includes the device kinds
            // above plus roots, fans, pumps, joints, NBranch and Component. Plug and GasDevice are
            // absent, so for them Dp_set_Pa is ignored.
            if (FunctionName == ConnectionStub_FunctionalType.PipeworkRoot     ||
                FunctionName == ConnectionStub_FunctionalType.DuctworkRoot     ||
                FunctionName == ConnectionStub_FunctionalType.Fan              ||
                FunctionName == ConnectionStub_FunctionalType.Pump             ||
                FunctionName == ConnectionStub_FunctionalType.TerminalDevice   ||
                FunctionName == ConnectionStub_FunctionalType.Radiator        ||
                FunctionName == ConnectionStub_FunctionalType.HotColdWaterJoint ||
                FunctionName == ConnectionStub_FunctionalType.HotCircWaterJoint ||
                FunctionName == "HeatingDevice"   ||
                FunctionName == ConnectionStub_FunctionalType.WaterDevice      ||
                FunctionName == ConnectionStub_FunctionalType.NBranch          ||
                FunctionName == ConnectionStub_FunctionalType.Component )
            {
                if (FunctionName == ConnectionStub_FunctionalType.TerminalDevice ||
                    FunctionName == ConnectionStub_FunctionalType.Radiator      ||
                    FunctionName == "HeatingDevice")
                {
                    // Only the device kinds clamp the pressure to the range 1.0 to 99999.0; every
                    // other listed function uses the caller's value as given.
                    Dp_set_Pa = TypeConversion.Clamp(Dp_set_Pa, 1.0, 99999.0);
                }

                // The test is strict, so a pressure of exactly 1.0 Pa is never written. For
                // example, Fan with Dp_set_Pa = 250 writes dp_Set/Pa with the NPVtoString text of
                // 250, while 1.0 or -1 writes nothing.
                if (Dp_set_Pa > 1.0) // Optional
                {
                    xmlw.WriteStartElement("dp_Set");
                    xmlw.WriteElementString("Pa", TypeConversion.NPVtoString(Dp_set_Pa));
                    xmlw.WriteEndElement();
                }
            }

            if (FunctionName == ConnectionStub_FunctionalType.DuctworkRoot     ||
                FunctionName == ConnectionStub_FunctionalType.Fan              ||
                FunctionName == ConnectionStub_FunctionalType.PipeworkRoot     ||
                FunctionName == ConnectionStub_FunctionalType.Pump             ||
                FunctionName == ConnectionStub_FunctionalType.HotColdWaterJoint ||
                FunctionName == ConnectionStub_FunctionalType.HotCircWaterJoint ||
                FunctionName == ConnectionStub_FunctionalType.NBranch          ||
                FunctionName == ConnectionStub_FunctionalType.Component )
            {
                // Both curve values must pass their thresholds before either is written. Each
                // value is then clamped: flow to the range 0.000010 to 99999.0, and pressure to
                // the range 1.0 to 99999.0. For example, Pump with a flow of 2.5 l/s and a
                // pressure of 0 Pa writes no DpCurve at all.
                if (DpCurve_Qv_ls > 0.000010 && DpCurve_dp_Pa > 1.0) // Optional
                {
                    xmlw.WriteStartElement("DpCurve");

                    xmlw.WriteStartElement("Qv");
                    xmlw.WriteElementString("ls", TypeConversion.NPVtoString(TypeConversion.Clamp(DpCurve_Qv_ls, 0.000010, 99999.0)));
                    xmlw.WriteEndElement();

                    xmlw.WriteStartElement("dp");
                    xmlw.WriteElementString("Pa", TypeConversion.NPVtoString(TypeConversion.Clamp(DpCurve_dp_Pa, 1.0, 99999.0)));
                    xmlw.WriteEndElement();

                    xmlw.WriteEndElement();
                }
            }

            // Heating power is accepted only for Radiator; "HeatingDevice" does not qualify here.
            // The written value is clamped with an upper bound of 999999.0, ten times the flow and
            // pressure bound.
            if (FunctionName == ConnectionStub_FunctionalType.Radiator && P_Heating_W > 0.000010) // Optional
            {
                xmlw.WriteStartElement("P_Heating");
                xmlw.WriteElementString("W", TypeConversion.NPVtoString(TypeConversion.Clamp(P_Heating_W, 0.000010, 999999.0)));
                xmlw.WriteEndElement();
            }

            if (SoundGeneration_dB != null)
            {
                // Sound generation is written for DuctworkRoot, Fan, NBranch and Component only.
                // The values are joined by GetSpaceDelimeteredString, and the element is skipped
                // when that text comes back null or empty.
                if (FunctionName == ConnectionStub_FunctionalType.DuctworkRoot ||
                    FunctionName == ConnectionStub_FunctionalType.Fan          ||
                    FunctionName == ConnectionStub_FunctionalType.NBranch      ||
                    FunctionName == ConnectionStub_FunctionalType.Component )
                {
                    string octave_band_values = TypeConversion.GetSpaceDelimeteredString(SoundGeneration_dB);

                    if (!String.IsNullOrEmpty(octave_band_values)) // Optional
                    {
                        xmlw.WriteStartElement("Sound");
                        xmlw.WriteStartElement("Generation");
                        xmlw.WriteElementString("dB", octave_band_values);
                        xmlw.WriteEndElement();
                        xmlw.WriteEndElement();
                    }
                }
            }

            if (SoundAttenuation_dB != null)
            {
                // Attenuation is written only for NBranch and Component. When both generation and
                // attenuation apply, the request gets two sibling Sound elements, one holding
                // Generation and one holding Attenuation.
                if (FunctionName == ConnectionStub_FunctionalType.NBranch ||
                    FunctionName == ConnectionStub_FunctionalType.Component )
                {
                    string octave_band_values = TypeConversion.GetSpaceDelimeteredString(SoundAttenuation_dB);

                    if (!String.IsNullOrEmpty(octave_band_values)) // Optional
                    {
                        xmlw.WriteStartElement("Sound");
                        xmlw.WriteStartElement("Attenuation");
                        xmlw.WriteElementString("dB", octave_band_values);
                        xmlw.WriteEndElement();
                        xmlw.WriteEndElement();
                    }
                }
            }

            // Connections are written last, after all optional elements. If there are none, the
            // method throws before the writer is closed, so nothing is sent to MagiCOM.
            if (Connections == null || WriteConnectionStubConnections(ref xmlw, ref Connections) == 0)
            {
                throw new ApplicationException("CreateConnectionStub: There are no connections.");
            }

            xmlw.WriteEndElement();

            // Flush and Close push the writer's buffered output into outBuf; reading the
            // StringBuilder before this step could return an incomplete document.
            xmlw.Flush();
            xmlw.Close();

            string outResult = "";

            // The integer status of the call is not checked, so a failed creation shows up only as
            // whatever text MagiCOM leaves in outResult, which starts as "".
            mc.CreateConnectionStub(outBuf.ToString(), out outResult);

            return outResult;
        }

        /**
         * SetAirFlowLimits
         * Set min, max lmits to the given connection stub's air flow
         * You can get the conn_acad_handles using MagiComUtils.GetPartAttribute("", "Project/System[0]/Connection"); 
         * for (int i = 0; i < num; ++i)
         * {
         *  packed_acad_handles[i] = MagiComUtils.GetPartAttribute(base_path + "[" + i.ToString() + "]/id");
         * }
         */
        public void SetAirFlowLimits(string conn_acad_handle,
                  double Qv_MinLimit_ls,
                  double Qv_MaxLimit_ls,
                  string Qv_LimitErrorMsg)
        {
            // Each limit is a double sent as invariant text, so 12.5 goes as "12.5" even on a
            // comma-decimal locale. A null message is sent as "" through Convert.ToString.
            SetPartAttribute(conn_acad_handle, "/Part/Qv_SizingFlow/Limit/Lower/ls", Qv_MinLimit_ls); // This can be 0.0
            SetPartAttribute(conn_acad_handle, "/Part/Qv_SizingFlow/Limit/Upper/ls", Qv_MaxLimit_ls); // This can be 0.0
            SetPartAttribute(conn_acad_handle, "/Part/Qv_SizingFlow/Limit/Message", Qv_LimitErrorMsg); // This can be ""
        }

        /**
         * CreateCustomObject
         * Create BelviLix custom part in a given position and direction (Qbase not used, see 1.5.0.2 Beta)
         */
        public string CreateCustomObject(
            string SystemID, Point3D Position, Vector3D Direction, Vector3D Normal, string CustomPartType,
            string ProductCode, string LayerName)
        {
            // Builds a CreatePart request whose single Part is typed EWAPART_CUSTOM. The Part
            // holds System, the three placement vectors, the classification strings and a
            // Geometry/Layer name, and the request is passed to MagiCOM's CreatePart.
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);
            string result = "";

            xmlw.WriteStartElement("CreatePart");

            xmlw.WriteStartElement("Part");

            xmlw.WriteStartElement("Type");
            xmlw.WriteElementString("Define", "EWAPART_CUSTOM");
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("System");
            xmlw.WriteElementString("ID", SystemID);
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Position");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Position));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Direction");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Direction));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Normal");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Normal));
            xmlw.WriteEndElement();

            // Empty or null inputs fall back to "Special". For example, ProductCode "" gives
            // ifcClassType "Special" and no Productcode element, while ProductCode "X1" fills both
            // elements with "X1".
            xmlw.WriteElementString ("CustomPartType", String.IsNullOrEmpty(CustomPartType) ? "Special" : CustomPartType);
            xmlw.WriteElementString ("ifcClassType",   String.IsNullOrEmpty(ProductCode)    ? "Special" : ProductCode);

            if (!String.IsNullOrEmpty(ProductCode))
                xmlw.WriteElementString ("Productcode", ProductCode);

            xmlw.WriteStartElement("Geometry");
                xmlw.WriteStartElement("Layer");
                    // LayerName is written as given; a null name produces an empty Name element.
                    xmlw.WriteElementString ("Name", LayerName);
                xmlw.WriteEndElement();
            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            // The request's integer status is not examined; the method returns the out text, which
            // starts as "".
            mc.CreatePart(outBuf.ToString(), out result);

            return result;
        }

        /**
         * Set geometry for a BelviLix custom object
         */
        public void SetGeometryForCustomObject_QModel(string PartHandle, Stream QModelStream, string QModelParams)
        {
            // The order matters. The stream is uploaded into binary variable 1 first, the part
            // attribute is then pointed at that index, and only after that is the variable freed.
            // Freeing earlier would leave the attribute naming an emptied variable. Index 1 is
            // also used for symbol data by AddDeviceToBelviLixProject, so these calls must not be
            // interleaved.
            int ivar = 1;
            BinVariableSetData(ivar, QModelStream);
            SetPartAttribute(PartHandle, "/Part/Geometry/Source[0]/QModel/binvar", ivar);
            BinVariableFree(ivar);
            // Parameters are sent only when non-empty, so an empty string leaves any existing
            // Params attribute as it was.
            if (!String.IsNullOrEmpty(QModelParams))
            {
                SetPartAttribute(PartHandle, "/Part/Geometry/Source[0]/QModel/Params", QModelParams);
            }
        }

        /**
         * Set geometry for a BelviLix custom object
         */
        public void SetGeometryForCustomObject_QModel(string PartHandle, string FileName, string QModelParams)
        {
            // The file is opened read-only and disposed after the geometry has been set, including
            // when an exception escapes.
            using (FileStream QModelStream = File.OpenRead(FileName))
            {
                SetGeometryForCustomObject_QModel(PartHandle, QModelStream, QModelParams);
            }
        }

        /**
         * Set geometry for a BelviLix custom object
         */
        public void SetGeometryForCustomObject_GM_Model(string PartHandle, Stream gm_model_stream)
        {
            // ivar for raw data from file.
            int ivar = 1;

            // Request MAGICOM.EXE to create a memory block and copy LM3 symbol data to it.
            BinVariableSetData(ivar, gm_model_stream);

            // Tell the memory block file's name.
            SetPartAttribute(PartHandle, "/Part/Geometry/Source[0]/gm_model/binvar", ivar);

            // Tell MAGICOM.EXE to release the memory block matching ivar.
            BinVariableFree(ivar);
        }

        public void SetGeometryForCustomObject_ACAD_Block(string PartHandle, string ACAD_Block_Name)
        {
            // Unlike the QModel and gm_model paths, a block source needs no binary upload; only
            // the block name attribute is set.
            SetPartAttribute(PartHandle, "/Part/Geometry/Source[0]/Block/Name", ACAD_Block_Name);
        }

        /**
         * Create an air terminal device in a given position and direction     
         */
        public string CreateAirTerminalDevice(
            string QPDClassName,
            string UserCode,
            string ProductFamilyKey,
            string ProductKey,
            string PartTypeDefine,
            string SystemID,
            Point3D Position,
            Vector3D Direction,
            Vector3D Normal,
            double AirFlow_l_s,
            int GrilleAngle_deg,
            int CollarLength_mm)
        {
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);
            string result = "";

            // The QPDClass name, Usercode, Productfamilykey and Productkey elements are siblings
            // of Part directly under the CreatePart root. Part then carries the type define,
            // System, the three placement vectors, the set flow and the optional grille and collar
            // values.
            xmlw.WriteStartElement("CreatePart");

            xmlw.WriteStartElement("QPDClass");
            xmlw.WriteElementString("Name", QPDClassName);
            xmlw.WriteEndElement();
            xmlw.WriteElementString("Usercode", UserCode);
            xmlw.WriteElementString("Productfamilykey", ProductFamilyKey);
            xmlw.WriteElementString("Productkey", ProductKey);

            xmlw.WriteStartElement("Part");

            xmlw.WriteStartElement("Type");
            xmlw.WriteElementString("Define", PartTypeDefine);
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("System");
            xmlw.WriteElementString("ID", SystemID);
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Position");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Position));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Direction");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Direction));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Normal");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Normal));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("qv_set");
            // The flow is formatted with the invariant culture directly rather than with
            // NPVtoString; for example, 12.5 l/s goes as "12.5".
            xmlw.WriteElementString("ls", AirFlow_l_s.ToString(System.Globalization.CultureInfo.InvariantCulture));
            xmlw.WriteEndElement();

            // Grille angle and collar length are written only when positive, so passing 0 or a
            // negative value leaves each one out. For example, 45 degrees writes GrilleAngle "45".
            if (GrilleAngle_deg > 0)
            {
                xmlw.WriteElementString("GrilleAngle", GrilleAngle_deg.ToString());
            }

            if (CollarLength_mm > 0)
            {
                xmlw.WriteElementString("CollarLength", CollarLength_mm.ToString());
            }

            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            mc.CreatePart(outBuf.ToString(), out result);

            return result;
        }

        public string CreateManifold(
            string QPDClassName,
            string UserCode,
            string ProductFamilyKey,
            string ProductKey,
            string PartTypeDefine,
            string SystemID,
            MagiDefines.EWA_SystemType SystemTypeID,
            Point3D Position,
            Vector3D Direction,
            Vector3D Normal,
            MagiDefines.EWA_SystemType SecondarySystemTypeID)
        {
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);
            string result = "";

            // Same outer layout as CreateAirTerminalDevice. The Part's System element nests a
            // Type/ID taken from the enum's integer value.
            xmlw.WriteStartElement("CreatePart");

            xmlw.WriteStartElement("QPDClass");
            xmlw.WriteElementString("Name", QPDClassName);
            xmlw.WriteEndElement();
            xmlw.WriteElementString("Usercode", UserCode);
            xmlw.WriteElementString("Productfamilykey", ProductFamilyKey);
            xmlw.WriteElementString("Productkey", ProductKey);

            xmlw.WriteStartElement("Part");

            xmlw.WriteStartElement("Type");
            xmlw.WriteElementString("Define", PartTypeDefine);
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("System");
            xmlw.WriteElementString("ID", SystemID);
            xmlw.WriteStartElement("Type");
            xmlw.WriteElementString("ID", ((int)SystemTypeID).ToString());
            xmlw.WriteEndElement();
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Position");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Position));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Direction");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Direction));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Normal");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Normal));
            xmlw.WriteEndElement();

            xmlw.WriteEndElement();
            // The Manifold element is opened after Part has closed, so it becomes a sibling of
            // Part under CreatePart. It is written only when a secondary type other than Undefined
            // is given, and it carries just that secondary type's integer ID.
            if (SecondarySystemTypeID != MagiDefines.EWA_SystemType.Undefined)
            {
                xmlw.WriteStartElement("Manifold");
                xmlw.WriteStartElement("Secondary");
                xmlw.WriteStartElement("System");
                xmlw.WriteStartElement("Type");
                xmlw.WriteElementString("ID", ((int)SecondarySystemTypeID).ToString());
                xmlw.WriteEndElement();
                xmlw.WriteEndElement();
                xmlw.WriteEndElement();
                xmlw.WriteEndElement();
            }

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            mc.CreatePart(outBuf.ToString(), out result);

            return result;
        }

        public string CreateValve(string QPDClass, string TypeDefine, string UserCode, string ProductFamilyKey,
            string ProductKey, Point3D Position, Vector3D Direction,
            Vector3D Normal, string PipeSegmantACADHandle, bool IsSizeLocked)
        {
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);
            string result = "";

            // Valve requests have no System element; the valve takes its place from the Connection
            // to the given pipe segment handle, which is written whether or not the handle is
            // real.
            xmlw.WriteStartElement("CreatePart");

            xmlw.WriteStartElement("QPDClass");
            xmlw.WriteElementString("Name", QPDClass);
            xmlw.WriteEndElement();
            xmlw.WriteElementString("Usercode", UserCode);
            xmlw.WriteElementString("ProductFamilyKey", ProductFamilyKey);
            xmlw.WriteElementString("ProductKey", ProductKey);

            xmlw.WriteStartElement("Part");

            xmlw.WriteStartElement("Type");
            xmlw.WriteElementString("Define", TypeDefine);
            xmlw.WriteEndElement();

            // A locked size is expressed as Locked/Size = "1"; when IsSizeLocked is false the
            // Locked element is absent.
            if (IsSizeLocked)
            {
                xmlw.WriteStartElement("Locked");
                xmlw.WriteElementString("Size", "1");
                xmlw.WriteEndElement();
            }

            xmlw.WriteStartElement("Position");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Position));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Direction");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Direction));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Normal");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Normal));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Connection");
            xmlw.WriteElementString("ConnectedTo", PipeSegmantACADHandle);
            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            mc.CreatePart(outBuf.ToString(), out result);

            return result;
        }

        public string CreatePipe(
            string acad_handle_1,
            Point3D? pos_1,
            string acad_handle_2,
            Point3D? pos_2,
            string SystemID,
            int SystemTypeID,
            Vector3D Normal,
            string PipeSerieID,
            double Diameter,
            double LDCoefficient,
            bool IsSizeLocked)
        {
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);
            string result = "";

            xmlw.WriteStartElement("CreatePart");

            // Pipes are created with the EWAPART_DUCT type define and a fixed circular Shape ID 0,
            // with Diameter written beside Shape. Serie/ID carries the pipe series string
            // unchanged.
            xmlw.WriteStartElement("Part");

            xmlw.WriteStartElement("Type");
            xmlw.WriteElementString("Define", "EWAPART_DUCT");
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("System");
            xmlw.WriteElementString("ID", SystemID);
            xmlw.WriteStartElement("Type");
            xmlw.WriteElementString("ID", SystemTypeID.ToString());
            xmlw.WriteEndElement();
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Normal");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Normal));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Serie");
            xmlw.WriteElementString("ID", PipeSerieID);
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Shape");
            xmlw.WriteElementString("ID", "0"); // Circular shape
            xmlw.WriteEndElement();

            xmlw.WriteElementString("Diameter", TypeConversion.NPVtoString(Diameter));

            if(LDCoefficient != 0.0) // 0.0 cannot be clamped, so compare here
            {
                xmlw.WriteStartElement("Bend");
                xmlw.WriteElementString("LDCoefficient", TypeConversion.NPVtoString(LDCoefficient));
                xmlw.WriteEndElement();
            }

            if (IsSizeLocked)
            {
                xmlw.WriteStartElement("Locked");
                xmlw.WriteElementString("Size", "1");
                xmlw.WriteEndElement();
            }

            // Each end gets a Connection element only when its handle passes IsRealAcadHandle or
            // its position is set, and both can appear together. An end with neither is left out,
            // so the request can hold zero, one or two connections. If only end 2 is given, it
            // becomes the first Connection element.
            if (AcadHandlesList.IsRealAcadHandle(acad_handle_1) || pos_1.HasValue)
            {
                xmlw.WriteStartElement("Connection");

                if(AcadHandlesList.IsRealAcadHandle(acad_handle_1))
                {
                    xmlw.WriteElementString("ConnectedTo", acad_handle_1);
                }

                if (pos_1.HasValue)
                {
                    xmlw.WriteStartElement("Position");
                    xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(pos_1));
                    xmlw.WriteEndElement();
                }

                xmlw.WriteEndElement();
            }

            if (AcadHandlesList.IsRealAcadHandle(acad_handle_2) || pos_2.HasValue)
            {
                xmlw.WriteStartElement("Connection");

                if (AcadHandlesList.IsRealAcadHandle(acad_handle_2))
                {
                    xmlw.WriteElementString("ConnectedTo", acad_handle_2);
                }

                if (pos_2.HasValue)
                {
                    xmlw.WriteStartElement("Position");
                    xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(pos_2));
                    xmlw.WriteEndElement();
                }

                xmlw.WriteEndElement();
            }

            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            mc.CreatePart(outBuf.ToString(), out result);

            return result;
        }

        public string CreateDuct(
            string acad_handle_1,
            Point3D? pos_1,
            string acad_handle_2,
            Point3D? pos_2,
            string SystemID,
            int SystemTypeID,
            Vector3D Normal,
            string ductSerie,
            bool isCircular,
            double dim1,
            double dim2,
            double LDCoefficient,
            bool IsSizeLocked)
        {
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);
            string result = "";

            xmlw.WriteStartElement("CreatePart");

            // Same request layout as CreatePipe, except that the series, shape and dimensions come
            // from the caller.
            xmlw.WriteStartElement("Part");

            xmlw.WriteStartElement("Type");
            xmlw.WriteElementString("Define", "EWAPART_DUCT");
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("System");
            xmlw.WriteElementString("ID", SystemID);
            xmlw.WriteStartElement("Type");
            xmlw.WriteElementString("ID", SystemTypeID.ToString());
            xmlw.WriteEndElement();
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Normal");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(Normal));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Serie");
            xmlw.WriteElementString("ID", ductSerie);
            xmlw.WriteEndElement();

            // Shape is closed right after its ID in both branches, so the size elements become
            // siblings of Shape. A circular duct writes dim1 as Diameter and ignores dim2; a
            // rectangular one writes dim1 as Width and dim2 as Height.
            xmlw.WriteStartElement("Shape");
            {
                if (isCircular)
                {
                    xmlw.WriteElementString("ID", "0");
                    xmlw.WriteEndElement();

                    xmlw.WriteElementString("Diameter", TypeConversion.NPVtoString(dim1));
                }
                else
                {
                    xmlw.WriteElementString("ID", "1");
                    xmlw.WriteEndElement();

                    xmlw.WriteElementString("Width", TypeConversion.NPVtoString(dim1));
                    xmlw.WriteElementString("Height", TypeConversion.NPVtoString(dim2));
                }
            }

            if(LDCoefficient != 0.0) // 0.0 cannot be clamped, so compare here
            {
                xmlw.WriteStartElement("Bend");
                xmlw.WriteElementString("LDCoefficient", TypeConversion.NPVtoString(LDCoefficient));
                xmlw.WriteEndElement();
            }

            if (IsSizeLocked)
            {
                xmlw.WriteStartElement("Locked");
                xmlw.WriteElementString("Size", "1");
                xmlw.WriteEndElement();
            }

            // The end-connection rules are the same as in CreatePipe: each end is written only
            // with a real handle or a position, and an end given only as end 2 becomes the first
            // Connection element.
            if (AcadHandlesList.IsRealAcadHandle(acad_handle_1) || pos_1.HasValue)
            {
                xmlw.WriteStartElement("Connection");

                if (AcadHandlesList.IsRealAcadHandle(acad_handle_1))
                {
                    xmlw.WriteElementString("ConnectedTo", acad_handle_1);
                }

                if (pos_1.HasValue)
                {
                    xmlw.WriteStartElement("Position");
                    xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(pos_1));
                    xmlw.WriteEndElement();
                }

                xmlw.WriteEndElement();
            }

            if (AcadHandlesList.IsRealAcadHandle(acad_handle_2) || pos_2.HasValue)
            {
                xmlw.WriteStartElement("Connection");

                if (AcadHandlesList.IsRealAcadHandle(acad_handle_2))
                {
                    xmlw.WriteElementString("ConnectedTo", acad_handle_2);
                }

                if (pos_2.HasValue)
                {
                    xmlw.WriteStartElement("Position");
                    xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(pos_2));
                    xmlw.WriteEndElement();
                }

                xmlw.WriteEndElement();
            }

            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            mc.CreatePart(outBuf.ToString(), out result);

            return result;
        }

        public string CreateJointPart(string ductHandle, Point3D position)
        {
            string result = "";
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);

            // A joint part has only a type define, a position and one Connection to the duct
            // handle; no System or orientation vectors are sent.
            xmlw.WriteStartElement("CreatePart");

            xmlw.WriteStartElement("Part");

            xmlw.WriteStartElement("Type");
            xmlw.WriteElementString("Define", "EWAPART_JOINTPART");
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Position");
            xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(position));
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Connection");
            xmlw.WriteElementString("ConnectedTo", ductHandle);
            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            mc.CreatePart(outBuf.ToString(), out result);

            return result;
        }

        public bool IsPartOfType(string PartHandle, int PartTypeID)
        {
            // A failed read yields the default 0, so asking whether an unreadable part has type ID
            // 0 answers true.
            return GetPartAttribute<int>(PartHandle, "/Part/Type/ID") == PartTypeID;
        }

        public bool IsPartOfType(string PartHandle, string PartTypeDefine)
        {
            // A failed read yields null, so the comparison is true only when PartTypeDefine is
            // also null.
            return GetPartAttribute<string>(PartHandle, "/Part/Type/Define") == PartTypeDefine;
        }

        public void MovePart(AcadHandlesList partHandles, Point3D FromPos, Vector3D FromDir, Vector3D FromNor, Point3D ToPos, Vector3D ToDir, Vector3D ToNor)
        {
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);

            // The part list is sent as the single string produced by GetAcadHandlesString. The
            // From and To frames each hold Position, Direction and Normal as WCS text, and MagiCOM
            // is given both frames in one MovePart call.
            xmlw.WriteStartElement("MovePart");

            xmlw.WriteElementString("PartList", partHandles.GetAcadHandlesString());

            xmlw.WriteStartElement("FromPosition");

                xmlw.WriteStartElement("Position");
                xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(FromPos));
                xmlw.WriteEndElement();

                xmlw.WriteStartElement("Direction");
                xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(FromDir));
                xmlw.WriteEndElement();

                xmlw.WriteStartElement("Normal");
                xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(FromNor));
                xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.WriteStartElement("ToPosition");

                xmlw.WriteStartElement("Position");
                xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(ToPos));
                xmlw.WriteEndElement();

                xmlw.WriteStartElement("Direction");
                xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(ToDir));
                xmlw.WriteEndElement();

                xmlw.WriteStartElement("Normal");
                    xmlw.WriteElementString("WCS", TypeConversion.NPVtoString(ToNor));
                xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            mc.MovePart(outBuf.ToString());
        }

        public void ErasePart(AcadHandlesList partHandles)
        {
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);

            // The erase request holds only the handle list string, inside a root element named
            // Erasepart.
            xmlw.WriteStartElement("Erasepart");

            xmlw.WriteElementString("PartList", partHandles.GetAcadHandlesString());

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            mc.ErasePart(outBuf.ToString());
        }

        public string GetPackageMainPart(string PartHandle)
        {
            // An unreadable attribute returns "" rather than null, because the default is given
            // explicitly.
            return GetPartAttribute<string>(PartHandle, "/part/package/mainpart", "");
        }

        public AcadHandlesList GetPackagePartList(string mainPartHandle)
        {
            // A missing package list becomes an AcadHandlesList built from "".
            return new AcadHandlesList(GetPartAttribute<string>(mainPartHandle, "/Part/Package/PartList", ""));
        }

        public void SetPackagePartList(string mainPartHandle, AcadHandlesList partHandles)
        {
            SetPartAttribute(mainPartHandle, "/Part/Package/PartList", partHandles.GetAcadHandlesString());
        }

        public void CreateProductPackage(string mainPartHandle, AcadHandlesList partHandles,
            string Behaviour_Move, string Behaviour_Hiding, string Behaviour_BOM, string Behaviour_Calculation)
        {
            // The part list is written first, then each behaviour only when non-empty. Passing an
            // empty or null behaviour leaves that attribute unchanged rather than clearing it.
            this.SetPackagePartList(mainPartHandle, partHandles);

            if (!string.IsNullOrEmpty(Behaviour_Move))
                this.SetPartAttribute(mainPartHandle, "/Part/Package/Behaviour/MOVE", Behaviour_Move);

            if (!string.IsNullOrEmpty(Behaviour_Hiding))
                this.SetPartAttribute(mainPartHandle, "/Part/Package/Behaviour/Hiding", Behaviour_Hiding);

            if (!string.IsNullOrEmpty(Behaviour_BOM))
                this.SetPartAttribute(mainPartHandle, "/Part/Package/Behaviour/BOM", Behaviour_BOM);

            if (!string.IsNullOrEmpty(Behaviour_Calculation))
                this.SetPartAttribute(mainPartHandle, "/Part/Package/Behaviour/Calculation", Behaviour_Calculation);
        }

        public void GetTwoConnectedParts(string segment, out string part0, out string part1)
        {
            part0 = "";
            part1 = "";

            // Count(...) is read as a double. With 0 connections both outputs stay "", and with
            // one connection part1 stays "". Connections beyond the second are not read. A
            // ConnectedTo read that fails yields null, not "".
            double connection_count = GetPartAttribute<double>(segment, "Count(/Part/Connection)");
            if (connection_count > 0.0)
            {
                part0 = GetPartAttribute<string>(segment, "/Part/Connection[0]/ConnectedTo");
            }
            if (connection_count > 1.0)
            {
                part1 = GetPartAttribute<string>(segment, "/Part/Connection[1]/ConnectedTo");
            }
        }

        public AcadHandlesList GetAllConnectedParts(string PartHandle, bool OnlyRealHandles)
        {
            AcadHandlesList ret = new AcadHandlesList();

            double connection_count = GetPartAttribute<double>(PartHandle, "Count(/Part/Connection)");

            // The loop bound is the double count, so a count of 3 visits indices 0, 1 and 2, and
            // an unreadable count of 0 returns an empty list.
            for (int i = 0; i < connection_count; ++i)
            {
                string conn_handle = GetPartAttribute<string>(PartHandle, "/Part/Connection[" + i.ToString() + "]/ConnectedTo");
                // With OnlyRealHandles set, entries rejected by IsRealAcadHandle are skipped. For
                // example, three connections whose second ConnectedTo is not a real handle yield a
                // list of two.
                if (!OnlyRealHandles || (OnlyRealHandles && AcadHandlesList.IsRealAcadHandle(conn_handle)))
                {
                    ret.Add(conn_handle);
                }
            }

            return ret;
        }

        public void SetPartCustomExtents(string PartHandle, Point3D ext_min, Point3D ext_max)
        {
            // Point3D values go through SetPartAttPoint as three doubles rather than as text.
            SetPartAttribute(PartHandle, "/Part/Custom/ExtentsMin", ext_min);
            SetPartAttribute(PartHandle, "/Part/Custom/ExtentsMax", ext_max);            
        }
        
        public bool GetPartCustomExtents(string PartHandle, out Point3D ext_min, out Point3D ext_max)
        {
            // The default is Point3D's zero point. Because of this, an extent stored exactly at
            // (0,0,0) cannot be told apart from a missing one, and it makes the result false.
            Point3D defaultValue = new Point3D();

            ext_min = GetPartAttribute<Point3D>(PartHandle, "/Part/Custom/ExtentsMin", defaultValue);
            ext_max = GetPartAttribute<Point3D>(PartHandle, "/Part/Custom/ExtentsMax", defaultValue);

            // True only when both extents differ from (0,0,0); either one at the origin or
            // unreadable gives false, while the out values are still set.
            return !(ext_min == defaultValue) && !(ext_max == defaultValue);
        }

        public List<string> FindParts(string customPartType, string className, Dictionary<string, string> customAttributes)
        {
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);

            xmlw.WriteStartElement("SelectPart");

            // Method ALL with SkipFrozen and SkipHidden asks for every visible, unfrozen part
            // matching the Part filter. The values are written with surrounding spaces exactly as
            // shown.
            xmlw.WriteElementString("Method", " ALL ");
            xmlw.WriteStartElement("Filter");

            xmlw.WriteElementString("SkipFrozen", " true ");
            xmlw.WriteElementString("SkipHidden", " true ");
            xmlw.WriteStartElement("Part");
            xmlw.WriteStartElement("Class");
            // An empty className, and only "", falls back to the MAGIPathwaySegment class name; a
            // null className is written as given.
            if (className == "")
            {
                xmlw.WriteElementString("Name", " MAGIPathwaySegment ");
            }
            else
            {
                xmlw.WriteElementString("Name", className);
            }
            xmlw.WriteEndElement();
            xmlw.WriteElementString("customparttype", customPartType);
            // Each dictionary key becomes an element name under custom, so keys must be valid XML
            // names or XmlWriter throws. A null dictionary fails at the Count check.
            if (customAttributes.Count > 0)
            {
                xmlw.WriteStartElement("custom");
                foreach (var dic in customAttributes)
                {
                    xmlw.WriteElementString(dic.Key, dic.Value);
                }
                xmlw.WriteEndElement();
            }
            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            string outResult = "";

            mc.SelectPart(outBuf.ToString(), out outResult);

            // The result is split on single spaces without removing empties. An empty result
            // therefore returns a list holding one "", and doubled spaces produce empty entries.
            return outResult.Split(' ').ToList();
        }

        public string SelectPart(double x1, double y1, double z1, double x2, double y2, double z2, string className = "")
        {
            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);
            // All six coordinates are formatted up front. Only the Z values are dropped for older
            // MagiCOM versions.
            string px1 = TypeConversion.NPVtoString(x1);
            string py1 = TypeConversion.NPVtoString(y1);
            string pz1 = TypeConversion.NPVtoString(z1);
            string px2 = TypeConversion.NPVtoString(x2);
            string py2 = TypeConversion.NPVtoString(y2);
            string pz2 = TypeConversion.NPVtoString(z2);

            xmlw.WriteStartElement("SelectPart");

            // SSGET with SSGetMethod C selects by a window defined by the two corner points, using
            // the same Skip and Class filter as FindParts but without the custom part type or
            // custom attributes.
            xmlw.WriteElementString("Method", " SSGET ");
            xmlw.WriteElementString("SSGetMethod", " C ");
            xmlw.WriteStartElement("Points");

            // The version is read through the shared instance returned by GetMagiComUtilsInstance,
            // not through this object's mc. At or above the threshold the Points text is " x1 y1
            // z1 x2 y2 z2 "; below it, it is " x1 y1 x2 y2 ".
            if (GetMagiComUtilsInstance().GetVersion() >= 20150700)
            {
                xmlw.WriteValue(" " + px1 + " " + py1 + " " + pz1 + " " + px2 + " " + py2 + " " + pz2 + " ");
            }
            else // Older than 2015 release of MAGICOM is not able to handle Z axis
            {
                xmlw.WriteValue(" " + px1 + " " + py1 + " " + px2 + " " + py2 + " ");
            }

            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Filter");

            xmlw.WriteElementString("SkipFrozen", " true ");
            xmlw.WriteElementString("SkipHidden", " true ");
            xmlw.WriteStartElement("Part");
            xmlw.WriteStartElement("Class");
            if (className == "")
            {
                xmlw.WriteElementString("Name", " MAGIPathwaySegment ");
            }
            else
            {
                xmlw.WriteElementString("Name", className);
            }
            xmlw.WriteEndElement();
            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();
            
            string outResult = "";

            mc.SelectPart(outBuf.ToString(), out outResult);

            // Unlike FindParts, the raw result text is returned unsplit.
            return outResult;
        }

        /**
         * Return true, if BelviLix has project data in the current AutoCAD document.
         */
        public bool IsBelviLixLoaded(int VersionNumber)
        {
            // A MagiCOM that is not loaded answers false at once. A positive VersionNumber also
            // requires the reported version to be at least that value, while 0 or a negative
            // number skips the version check.
            if (!mc.IsLoaded())
            {
                return false;
            }
            else if (VersionNumber > 0)
            {
                if (this.mc.GetVersion() < VersionNumber)
                {
                    return false;
                }
            }

            // Error logging is switched off only around the project-file read, so a drawing
            // without project data does not report an error. The previous LogErrors value is
            // restored afterwards.
            bool errorLog = mc.LogErrors;

            mc.LogErrors = false;
            // The project counts as loaded exactly when /dwg/epjfilename reads back as non-empty
            // text.
            bool isBelviLixLoaded = !string.IsNullOrEmpty(GetPartAttribute<string>("", "/dwg/epjfilename", ""));
            mc.LogErrors = errorLog;

            return isBelviLixLoaded;
        }

        /**
         * BelviLix version 2018 blocks the third party addition and modifications
         * to BelviLix project unless a project is opened from a project file.
         * This function can be used to disable this integrity check.
         */
        public void DisablePagiCADProjectFileAccessChecks()
        {
            // The flag is set on the drawing itself (empty handle), and the integer 1 is sent as
            // the text "1".
            SetPartAttribute("", "/dwg/flag/noPrjFileAccessCheck", 1);
        }

        /**
         * Adds a new device to a project database
         * Returns EWA_S_OK if success or error code.
         */
        private int AddDeviceToBelviLixProject(
                string qbase_file_path, // optional
                Stream qbase_stream, // optional
                string class_name,
                string user_code,
                string family_id,
                string product_id, // optional
                Stream symbol_gm_model_stream, // optional
                int symbol_length, // optional
                string symbol_scaling_method) // optional
        {
            // The product database stream goes into binary variable 0 and the symbol stream into
            // variable 1, both before the XML is built. A failed upload throws ArgumentException
            // with the last call string appended.
            int result = -1;
            
            int ivar_qbase = 0;
            if (qbase_stream != null)
            {
                result = BinVariableSetData(ivar_qbase, qbase_stream);
                if (result != 0)
                {
                    throw new ArgumentException("Can't set qbase_stream data to binary variable " + GetLastCallString());
                }
            }

            int ivar_symbol_gm_model = 1;
            if (symbol_gm_model_stream != null)
            {
                result = BinVariableSetData(ivar_symbol_gm_model, symbol_gm_model_stream);
                if (result != 0)
                {
                    throw new ArgumentException("Can't set symbol_gm_model_stream data to binary variable " + GetLastCallString());
                }
            }

            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);

            xmlw.WriteStartElement("ManageProductData");

            xmlw.WriteStartElement("Function");
            xmlw.WriteElementString("Name", "Add");
            xmlw.WriteEndElement();

            // QPD is written when a non-empty file path or a stream is given. If both are
            // supplied, it carries both Filename and binvar.
            if ((qbase_file_path != null && qbase_file_path.Length > 0) || qbase_stream != null)
            {
                xmlw.WriteStartElement("QPD");

                if (!String.IsNullOrEmpty(qbase_file_path))
                {
                    xmlw.WriteElementString("Filename", qbase_file_path);
                }

                if (qbase_stream != null)
                {
                    xmlw.WriteElementString("binvar", ivar_qbase.ToString());
                }

                xmlw.WriteEndElement();
            }

            xmlw.WriteStartElement("QPDClass");
            xmlw.WriteElementString("Name", class_name);
            xmlw.WriteEndElement();

            xmlw.WriteElementString("Usercode", user_code);
            xmlw.WriteElementString("Productfamilykey", family_id);

            if (!string.IsNullOrEmpty(product_id))
            {
                xmlw.WriteElementString("Productkey", product_id);
            }

            // The symbol block appears only with a symbol stream. It references variable 1, writes
            // symbol_length as an integer, and defaults ScalingMethod to "Nonuniform" when none is
            // given.
            if (symbol_gm_model_stream != null)
            {
                xmlw.WriteStartElement("symbol");

                xmlw.WriteStartElement("Source");

                xmlw.WriteStartElement("gm_model");
                xmlw.WriteElementString("binvar", ivar_symbol_gm_model.ToString());
                xmlw.WriteEndElement();

                xmlw.WriteEndElement();

                xmlw.WriteElementString("Length", symbol_length.ToString());
                xmlw.WriteElementString("ScalingMethod", String.IsNullOrEmpty(symbol_scaling_method) ? "Nonuniform" : symbol_scaling_method);
                xmlw.WriteEndElement();
            }

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            // ManageProductData consumes the uploaded variables, so they are freed only after this
            // call returns. Its result is what the method finally returns, after the symbol
            // variable and then the database variable are released.
            result = mc.ManageProductData(outBuf.ToString());

            if (symbol_gm_model_stream != null)
            {
                if (BinVariableFree (ivar_symbol_gm_model) != 0)
                {
                    Exception e = new Exception("Can't free symbol_gm_model_stream binary variable " + GetLastCallString());
                }
            }

            if (qbase_stream != null)
            {
                if (BinVariableFree (ivar_qbase) != 0)
                {
                    Exception e = new Exception("Can't free qbase_stream binary variable " + GetLastCallString());
                }
            }
            
            if (result < 0)
            {
                Exception e = new Exception("Can not add device to BelviLix project " + GetLastCallString());
            }

            return result;
        }

        /**
         * Adds a new device to a project database
         * Returns EWA_S_OK if success or error code.
         */
        public int AddDeviceToBelviLixProject(
                string qbase_file_path,    
                string class_name,
                string user_code,
                string family_id,
                string product_id)
        {
            // File-path form with no symbol: the stream, symbol stream and scaling method are null
            // and the length is 0.
            return AddDeviceToBelviLixProject(qbase_file_path, null, class_name, user_code, family_id, product_id, null, 0, null);
        }

        public int AddDeviceToBelviLixProject(
                Stream qbase_stream,
                string class_name,
                string user_code,
                string family_id,
                string product_id)
        {
            // Stream form with no symbol: the database is uploaded into variable 0 and freed after
            // the request.
            return AddDeviceToBelviLixProject(null, qbase_stream, class_name, user_code, family_id, product_id, null, 0, null);
        }
        /**
        * Adds a new device to a project database
        * Returns EWA_S_OK if success or error code.
        */
        public int AddDeviceToBelviLixProject(
                string qbase_file_path,
                string class_name,
                string user_code,
                string family_id,
                string product_id,
                Stream symbol_gm_model_stream, 
                int symbol_length,
                string symbol_scaling_method)
        {
            // File-path form with a symbol stream, which is uploaded into variable 1.
            return AddDeviceToBelviLixProject(qbase_file_path, null, class_name, user_code, family_id, product_id, symbol_gm_model_stream, symbol_length, symbol_scaling_method);
        }
        public int AddDeviceToBelviLixProject(
                Stream qbase_stream,
                string class_name,
                string user_code,
                string family_id,
                string product_id,
                Stream symbol_gm_model_stream, 
                int symbol_length,
                string symbol_scaling_method)
        {
            // Stream form with a symbol stream, so both variables 0 and 1 are uploaded and freed.
            return AddDeviceToBelviLixProject(null, qbase_stream, class_name, user_code, family_id, product_id, symbol_gm_model_stream, symbol_length, symbol_scaling_method);
        }
        /**
         * Adds a new duct serie to a project database
         * Returns EWA_S_OK if success or error code.
         */
        private int AddDuctPipeSerieToBelviLixProject(
                string qbase_file_path,
                Stream qbase_stream,
                string class_name,
                string serie_id)
        {
            // Follows the same upload, request and free order as AddDeviceToBelviLixProject, using
            // only variable 0. The request adds a Serie/ID under the class in place of user code,
            // product keys and symbol.
            int result = -1;
            int ivar_qbase = 0;

            if (qbase_stream != null)
            {
                result = BinVariableSetData(ivar_qbase, qbase_stream);
                if (result != 0)
                {
                    throw new ArgumentException("Can't set qbase_stream data to binary variable " + GetLastCallString());
                }
            }

            StringBuilder outBuf = new StringBuilder();
            XmlWriter xmlw = XmlWriter.Create(outBuf);

            xmlw.WriteStartElement("ManageProductData");

            xmlw.WriteStartElement("Function");
            xmlw.WriteElementString("Name", "Add");
            xmlw.WriteEndElement();

            if ((qbase_file_path != null && qbase_file_path.Length > 0) || qbase_stream != null)
            {
                xmlw.WriteStartElement("QPD");

                if (!String.IsNullOrEmpty(qbase_file_path))
                {
                    xmlw.WriteElementString("Filename", qbase_file_path);
                }

                if (qbase_stream != null)
                {
                    xmlw.WriteElementString("binvar", ivar_qbase.ToString());
                }

                xmlw.WriteEndElement();
            }

            xmlw.WriteStartElement("QPDClass");
            xmlw.WriteElementString("Name", class_name);
            xmlw.WriteEndElement();

            xmlw.WriteStartElement("Serie");
            xmlw.WriteElementString("ID", serie_id);
            xmlw.WriteEndElement();

            xmlw.WriteEndElement();

            xmlw.Flush();
            xmlw.Close();

            // Variable 0 is freed after ManageProductData, and the call's result is returned
            // unchanged.
            result = mc.ManageProductData(outBuf.ToString());

            if (qbase_stream != null)
            {
                if (BinVariableFree (ivar_qbase) != 0)
                {
                    Exception e = new Exception("Can't free qbase_stream binary variable " + GetLastCallString());
                }
            }
            
            if (result < 0)
            {
                Exception e = new Exception("Can not add device to BelviLix project " + GetLastCallString());
            }

            return result;
        }

        public int AddDuctPipeSerieToBelviLixProject(
                string qbase_file_path,
                string class_name,
                string serie_id)
        {
            // File-path form; no binary variable is used.
            return AddDuctPipeSerieToBelviLixProject(qbase_file_path, null, class_name, serie_id);
        }

        public int AddDuctPipeSerieToBelviLixProject(
                Stream qbase_stream,
                string class_name,
                string serie_id)
        {
            // Stream form; the stream is uploaded into variable 0 for the duration of the request.
            return AddDuctPipeSerieToBelviLixProject(null, qbase_stream, class_name, serie_id);
        }

        /**
         * Returns a list of systems defined in the open BelviLix project
         */
        public List<BelviLixProjectSystem> GetSystems(string SystemName)
        {
            // SystemName becomes a path segment, so "Heating" reads /Project/Heating/System[i]/ID
            // and the like. A count that cannot be read comes back as -1, the loop body never
            // runs, and the list is empty.
            int count = GetPartAttribute<int>("", "Count(/Project/" + SystemName + "/System)", -1);
            if (count == -1)
            {
                ArgumentException ae = new ArgumentException("Wrong system name \"" + SystemName + "\"");
            }

            List<BelviLixProjectSystem> res = new List<BelviLixProjectSystem>();

            for (int i = 0; i < count; i++)
            {
                int st;

                // Heating and Water systems get a fixed system type; any other name reads each
                // system's Type/ID, which is 0 if unreadable.
                if (SystemName == "Heating")
                {
                    st = (int)MagiDefines.EWA_SystemType.EWA_PipeSystemType_Heating;
                }
                else if (SystemName == "Water")
                {
                    st = (int)MagiDefines.EWA_SystemType.EWA_PipeSystemType_Water;
                }
                else
                {
                    st = GetPartAttribute<int>("", "/Project/" + SystemName + "/System[" + i.ToString() + "]/Type/ID");
                }

                string acad_handle   = GetPartAttribute<string>("", "/Project/" + SystemName + "/System[" + i.ToString() + "]/ID");
                string description  = GetPartAttribute<string>("", "/Project/" + SystemName + "/System[" + i.ToString() + "]/Name");
                string user_code    = GetPartAttribute<string>("", "/Project/" + SystemName + "/System[" + i.ToString() + "]/UserCode");
                // Only "Heating" maps to the heating pipe type; every other SystemName, including
                // "Water", is tagged as plumbing.
                BelviLix.Plugins.Utils.PipeSystemType systemType = (SystemName == "Heating") ? BelviLix.Plugins.Utils.PipeSystemType.EWA_PipeSystemType_Heating : BelviLix.Plugins.Utils.PipeSystemType.EWA_PipeSystemType_Plumbing;

                res.Add(new BelviLixProjectSystem(
                    acad_handle,
                    description,
                    (MagiDefines.EWA_SystemType)st,
                    user_code,
                    systemType
                    ));
            }

            return res;
        }

        /**
         * Lamda expressions with BelviLixProjectSystem in predicate !!!
         */
        public List<BelviLixProjectSystem> GetBelviLixSystems( string systemName, Func<BelviLixProjectSystem, bool> predicate )
        {
            // Reads every system under the name and then filters in memory, so the predicate sees
            // fully built BelviLixProjectSystem objects.
            return GetSystems( systemName ).Where( predicate ).ToList();
        }

        /**
         * Returns a list of pipe series defined in the open BelviLix project
         */
        public List<MagiProjPipeSerie> GetPipeSeries()
        {
            // An unreadable series count or size count comes back as -1, so the matching loop is
            // skipped and the list is empty.
            int count = GetPartAttribute<int>("", "Count(/Project/piping/pipeserie)", -1);

            List<MagiProjPipeSerie> res = new List<MagiProjPipeSerie>();

            for (int i = 0; i < count; ++i)
            {
                int sizeCount = GetPartAttribute<int>("", "Count(/Project/piping/pipeserie[" + i.ToString() + "]/size)", -1);

                List<MagiProjPipeSerieSize> sizes = new List<MagiProjPipeSerieSize>();

                for(int j = 0; j < sizeCount; ++j)
                {
                    sizes.Add(new MagiProjPipeSerieSize(GetPartAttribute<string>("", "/Project/piping/pipeserie[" + i.ToString() + "]/size[" + j.ToString() + "]/name")));
                }

                res.Add(new MagiProjPipeSerie( 
                        GetPartAttribute<string>("", "/Project/piping/pipeserie[" + i.ToString() + "]/ID"),
                        GetPartAttribute<string>("", "/Project/piping/pipeserie[" + i.ToString() + "]/name"),
                        GetPartAttribute<string>("", "/Project/piping/pipeserie[" + i.ToString() + "]/usercode"),
                        sizes));
            }

            return res;
        }

        /**
         * Returns project floor position
         */
        public T GetFloorPosition<T>()
        {
            // The caller picks T, for example string for the raw WCS text. A failed read returns
            // default(T).
            return GetPartAttribute<T>("", "/dwg/floor/position/wcs");
        }

        /**
         * Return a new unique user_code for the given ClassName
         */
        public String GetProjNewUserCode(String ClassName, string UserCodeTemplate, List<String> UserCodePostfixes)
        {
            // Every existing usercode of the class is collected into a SortedList for lookup.
            // SortedList.Add throws on a duplicate or null key, so two parts sharing a usercode
            // make this method throw.
            SortedList<string, int> all_usercodes = new SortedList<string, int>();

            int part_count = GetPartAttribute<int>("", "Count(/Project/QPDClass[" + ClassName + "]/Part)", 0);
            for(int part_index = 0; part_index < part_count; ++part_index)
            {
                all_usercodes.Add(GetPartAttribute<string>("", "/Project/QPDClass[" + ClassName + "]/Part[" + part_index + "]/Usercode"), part_index);
            }

            string new_user_code = string.Empty;

            part_count = 0;
            bool test_for_postfixes = false;
            // Tries counters 1, 2, 3 and so on. Template "AT", postfixes ["-A"] and existing
            // {"AT1", "AT2-A"} give: at 1, "AT1-A" is free but "AT1" is taken; at 2, "AT2-A" is
            // taken, so the counter is skipped; at 3, "AT3" is returned. A class with no parts
            // returns "AT1".
            do
            {
               ++part_count;

               test_for_postfixes = false;
               if (UserCodePostfixes != null)
               {
                   foreach (String Postfix in UserCodePostfixes)
                   {
                       new_user_code = UserCodeTemplate + part_count + Postfix;

                       // A taken postfixed code leaves new_user_code equal to that taken code,
                       // which makes the loop condition true and advances to the next counter.
                       if (all_usercodes.Count > 0 && all_usercodes.ContainsKey(new_user_code))
                       {
                           test_for_postfixes = true;
                           break;
                       }
                   }
               }

               if (!test_for_postfixes)
               {
                   new_user_code = UserCodeTemplate + part_count;
               }
            }
            while (all_usercodes.Count > 0 && all_usercodes.ContainsKey(new_user_code));

            return new_user_code;
        }

        public bool IsProjUserCodeInUse(String ClassName, string UserCode, List<String> UserCodePostfixes)
        {
            // True as soon as any part's usercode equals UserCode, or equals UserCode plus one of
            // the postfixes. For example, "AT3" with postfix "-A" matches a part coded "AT3-A". An
            // empty class returns false.
            bool ret = false;

            int part_count = GetPartAttribute<int>("", "Count(/Project/QPDClass[" + ClassName + "]/Part)", 0);
            for (int part_index = 0; part_index < part_count; ++part_index)
            {
                string project_code = GetPartAttribute<string>("", "/Project/QPDClass[" + ClassName + "]/Part[" + part_index + "]/Usercode");

                if (GetPartAttribute<string>("", "/Project/QPDClass[" + ClassName + "]/Part[" + part_index + "]/Usercode") == UserCode)
                {
                    return true;
                }

                if (UserCodePostfixes != null)
                {
                    foreach(string Postfix in UserCodePostfixes)
                    {
                        if(project_code == UserCode + Postfix)
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    ret = project_code == UserCode;
                }
            }

            return ret;
        }

        public string FindProductInBelviLixProject(
            string ClassName,
            string ProductKey,
            string ProductSizeKey,
            string Manufacturer)
        {
            // Parts are scanned in order and the first one passing every filter wins. Null is
            // returned when none match or the class has no parts.
            string user_code = null;

            int part_count = GetPartAttribute<int>("", "Count(/Project/QPDClass[" + ClassName + "]/Part)", 0);
            for (int part_index = 0; part_index < part_count; ++part_index)
            {
                // The product key must match exactly; a part whose key cannot be read gives null
                // and is skipped unless ProductKey is also null.
                if (GetPartAttribute<string>("", "/Project/QPDClass[" + ClassName + "]/Part[" + part_index + "]/ProductKey") != ProductKey)
                {
                    continue;
                }

                // The manufacturer and size filters apply only when their arguments are non-empty,
                // so passing "" for both matches on the product key alone.
                if (!string.IsNullOrEmpty(Manufacturer))
                {
                    if (GetPartAttribute<string>("", "/Project/QPDClass[" + ClassName + "]/Part[" + part_index + "]/manufacturer") != Manufacturer)
                    {
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(ProductSizeKey))
                {
                    int sizes_count = GetPartAttribute<int>("", "Count(/Project/QPDClass[" + ClassName + "]/Part[" + part_index + "]/Size)", 0);

                    // A part without sizes passes; a part with sizes needs one that matches.
                    bool size_matches = sizes_count == 0;
                    for (int size_index = 0; size_index < sizes_count; ++size_index)
                    {
                        if(GetPartAttribute<string>("", "/Project/QPDClass[" + ClassName + "]/Part[" + part_index + "]/Size[" + size_index + "]/ProductKey") != ProductSizeKey)
                        {
                            continue;
                        }
                        size_matches = true;
                    }
                    if (!size_matches)
                    {
                        continue;
                    }
                }                 

                // The winning part's UserCode is read and the scan stops, so later matching parts
                // are never considered.
                user_code = GetPartAttribute<string>("", "/Project/QPDClass[" + ClassName + "]/Part[" + part_index + "]/UserCode");

                break;
            }

            return user_code;
        }
    }
}
