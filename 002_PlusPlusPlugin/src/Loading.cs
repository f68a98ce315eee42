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
        /// When other has no positive voltage or current, this sorts after it unless it has none
        /// either. If either voltage exceeds VoltageAtCtb the two compare by voltage, otherwise by
        /// current; equal values compare as 0.
        /// </summary>
        public int CompareTo(Loading other)
        {
            if (other.CumulativeVoltage > 0 || other.CumulativeCurrent > 0)
            {
                if (this.CumulativeVoltage > ProductReader.VoltageAtCtb || other.CumulativeVoltage > ProductReader.VoltageAtCtb)
                {
                    return this.CumulativeVoltage.CompareTo(other.CumulativeVoltage);
                }
                else
                {
                    return this.CumulativeCurrent.CompareTo(other.CumulativeCurrent);
                }
            }
            else
                return (this.CumulativeVoltage > 0 || this.CumulativeCurrent > 0) ? 1 : 0;
        }
    }
}
