/*
 * Describes one component connection and moves flow, pressure, sound and air-flow limit values
 * between it and its drawing part. LoadBelviLixAttributes reads the system id, a flow taken from
 * the first connected duct reporting a non-zero one, and a pressure; the Write methods push sound
 * data and limits, or pipe pressure and flow, back onto the part. ShapeID and the explicit
 * interface properties expose the shape and the base dimensions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;
using BelviLix.Plugins.AutoCAD.BL.Utils;

namespace BelviLix.Plugins.Models.AHU
{
    /// <summary>
    /// KnownType names the static GetKnownTypes method, which the data contract serializer calls
    /// for the types it may meet.
    /// </summary>
    [KnownType("GetKnownTypes")]
    [DataContract]
    public class BelviLixAhuConnection : AutoCADAhuConnection, IBelviLixConnectionStub
    {
        #region Methods

        /// <summary>
        /// Does nothing unless the handle is a real drawing object. Qv_ls and Dp_Pa keep their old
        /// values when the values read are zero.
        /// </summary>
        public void LoadBelviLixAttributes()
        {
            if (!AcadHandlesList.IsRealAcadHandle(this.Handle))
                return;

            MagiComUtils magiComUtils = MagiComUtils.GetMagiComUtilsInstance();
            this.SystemID = magiComUtils.GetPartAttribute<string>(this.Handle, "/part/system/id");

            // Error logging is switched off while reading flow attributes that may be missing; the
            // old value is restored at the end, and before the exception thrown below.
            bool logErrors = magiComUtils.LogErrors;
            magiComUtils.LogErrors = false;

            double qv = 0.0;
            // Flow is looked up only on untyped fittings; the loop stops at the first real
            // connected duct whose value parses to non-zero.
            if (magiComUtils.IsPartOfType(this.Handle, "EWAPART_UNTYPEDFITTING"))
            {
                AcadHandlesList connectedDuctHandles = magiComUtils.GetAllConnectedParts(this.Handle, true);
                foreach (string ductHandle in connectedDuctHandles)
                {
                    if (AcadHandlesList.IsRealAcadHandle(ductHandle))
                    {
                        // A value of "-" is skipped, leaving qv at 0 so the next duct is tried.
                        // double.Parse uses the current culture; a parse failure restores logging
                        // and is rethrown as ApplicationException.
                        string sQv = magiComUtils.GetPartAttribute(ductHandle, "/Part/qv_SizingFlow/ls", string.Empty);
                        try
                        {
                            if (sQv != "-")
                                qv = double.Parse(sQv);
                        }
                        catch (Exception ex)
                        {
                            qv = 0;
                            magiComUtils.LogErrors = logErrors;
                            throw new ApplicationException("The selected unit is connected to ductwork which is not calculated or ductwork's calculated pressure drop is zero.");
                        }

                        if (qv != 0.0)
                        {
                            break;
                        }
                    }
                }
            }
            if (qv != 0.0)
            {
                this.Qv_ls = qv;
            }

            // Read with a default of 0.0, so a missing attribute leaves Dp_Pa unchanged.
            qv = magiComUtils.GetPartAttribute(this.Handle, "/Part/p_SizingFlow/Pa", 0.0);
            if (qv != 0.0)
            {
                this.Dp_Pa = qv;
            }

            magiComUtils.LogErrors = logErrors;
        }

        public void WriteConnectionStubDuctData()
        {
            MagiComUtils.GetMagiComUtilsInstance().SetPartAttribute(this.Handle, "/part/sound/generation/db", TypeConversion.GetSpaceDelimeteredString(this.SoundGeneration_dB));

            // Air-flow limits are set for every system type except outdoor and exhaust.
            if (this.SystemType != "outdoor" && this.SystemType != "exhaust")
            {
                this.SetAirFlowLimits();
            }
        }

        /// <summary>
        /// Limits below 0.001 count as unset; only when both are unset are AirFlowMin_ls and
        /// AirFlowMax_ls read from Properties. Any exception in either branch is caught and
        /// discarded, and the method returns normally.
        /// </summary>
        public void SetAirFlowLimits()
        {
            if (this.Qv_MinLimit_ls < 0.001 && this.Qv_MaxLimit_ls < 0.001)
            {
                string attrNameMin = "AirFlowMin_ls";
                string attrNameMax = "AirFlowMax_ls";
                #region Set the limits from properties
                try
                {
                    double minLimit = this.Properties.GetPropertyValue<double>(attrNameMin);
                    double maxLimit = this.Properties.GetPropertyValue<double>(attrNameMax);
                    MagiComUtils.GetMagiComUtilsInstance().SetAirFlowLimits(this.Handle, minLimit, maxLimit, this.Qv_LimitErrorMsg);
                }
                catch (Exception ex)
                {
                }
                #endregion
            }
            else
            {
                #region Set the limits from selected unit
                try
                {
                    MagiComUtils.GetMagiComUtilsInstance().SetAirFlowLimits(this.Handle, this.Qv_MinLimit_ls, this.Qv_MaxLimit_ls, this.Qv_LimitErrorMsg);
                }
                catch (Exception ex)
                {
                }
                #endregion
            }
        }

        /// <summary>
        /// Called from the component's UpdateData for each pipe connection after a copy takes over
        /// the handles.
        /// </summary>
        public void WriteConnectionStubPipeData()
        {
            MagiComUtils.GetMagiComUtilsInstance().SetPartAttribute(this.Handle, "/part/dp_set/pa", this.Dp_Pa);
            MagiComUtils.GetMagiComUtilsInstance().SetPartAttribute(this.Handle, "/part/qv_set/ls", this.Qv_ls);
        }
        #endregion

        public BelviLixAhuConnection()
            : base()
        {
        }

        public BelviLixAhuConnection(string id, string system_type, double dim1, double dim2, Point3D pos_mp, Vector3D dir_mp, Vector3D nor_mp, string connection_type)
            : base(id, system_type, dim1, dim2, pos_mp, dir_mp, nor_mp, connection_type)
        {
        }

        /// <summary>
        /// 0 for a circular connection, 1 for any other shape.
        /// </summary>
        public int ShapeID
        {
            get
            {
                if (this.IsCircular())
                    return 0;
                return 1;
            }
        }

        public static List<Type> GetKnownTypes()
        {
            return new List<Type>
            {
                typeof (BelviLixAhuConnection)
            };
        }
        /// <summary>
        /// The explicit interface members return the base class dimensions unchanged.
        /// </summary>
        double IBelviLixConnectionStub.Diameter { get { return base.Diameter; } }

        double IBelviLixConnectionStub.Width { get { return base.Width; } }

        double IBelviLixConnectionStub.Height { get { return base.Height; } }

    }
}
