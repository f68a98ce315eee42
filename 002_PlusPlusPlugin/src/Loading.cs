using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NLog;
using System;
using System.Windows;

namespace PlusPlusPlugin
{
    public class Loading : IComparable<Loading>
    {
        public double CumulativeVoltage { get; set; }
        public double CumulativeCurrent { get; set; }
        public double CurrentRequiredForPole { get; set; }

        /// <summary>
        /// Never returns 0. When other has no positive voltage or current, this sorts after it. If
        /// either voltage exceeds VoltageAtCtb the two compare by voltage, otherwise by current.
        /// </summary>
        public int CompareTo(Loading other)
        {
            if (other.CumulativeVoltage > 0 || other.CumulativeCurrent > 0)
            {
                if (this.CumulativeVoltage > ProductReader.VoltageAtCtb || other.CumulativeVoltage > ProductReader.VoltageAtCtb)
                {
                    if (this.CumulativeVoltage <= other.CumulativeVoltage)
                        return -1;
                    else
                        return 1;
                }
                else
                {
                    if (this.CumulativeCurrent <= other.CumulativeCurrent)
                        return -1;
                    else
                        return 1;
                }
            }
            else
                return 1;
        }
    }
}
