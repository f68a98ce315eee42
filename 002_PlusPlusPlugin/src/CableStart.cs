/*
 * Represents the point where a cable run begins and walks the connected cabling to find the poles
 * it feeds. The main-cable walk starts at StartCable. At each step it moves to the cable's other
 * end and, at a Pole, continues along that pole's other cable. Pole lists are recomputed on every
 * property access. The same walk also drives load calculation, last-pole lookup, and the custom
 * descriptor written to the cable entity when the ID changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using static PlusPlusPlugin.ProductReader;
using JalroTix.Framework.Interactivity.Features;
using NLog;
using KSFeature = JalroTix.Framework.Interactivity.Features;

namespace PlusPlusPlugin
{
    public class CableStart : ConnectionPoint
    {
        private KSFeature.Cable cableEntity;
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public CableStart(KSFeature.Cable cableEntity, ConnectionPoint startingPoint = null) : base(startingPoint)
        {
            this.cableEntity = cableEntity;
        }

        public KSFeature.Cable CableEntity
        {
            get
            {
                return cableEntity;
            }

            set
            {
                cableEntity = value;
            }
        }

        /// <summary>
        /// The list is rebuilt on each get. AllPoles reads it twice, so it walks the cabling twice.
        /// </summary>
        public List<Pole> MainCablePoles
        {
            get
            {
                List<Pole> main_poles = new List<Pole>();

                // Repeatedly follow cable from cp until a Pole or Arm found.
                ConnectionPoint cp = this;
                Cable cableToFollow = StartCable;

                // The walk ends at an open cable end or at any point that is not a Pole, such as an Arm.
                while (cableToFollow != null)
                {
                    // The other end is taken relative to cp, which advances to each visited point
                    // so that direction is kept.
                    ConnectionPoint otherEnd = cableToFollow.OtherEnd(cp);
                    if (otherEnd == null)
                    {
                        cableToFollow = null;
                    }
                    else
                    {
                        if (!(otherEnd is Pole))
                        {
                            cableToFollow = null;
                        }
                        else if (otherEnd is Pole)
                        {
                            // Maintain main_poles in Cic building order.
                            main_poles.Add(otherEnd as Pole);

                            // Continues along the pole's other cable. The walk stops when that
                            // returns null.
                            cableToFollow = ((Pole)otherEnd).OtherCable(cableToFollow);
                        }

                        cp = otherEnd;
                    }
                }

                return main_poles;
            }
        }

        public int MainCablePoleCount
        {
            get
            {
                return MainCablePoles.Count;
            }
        }

        public List<Pole> AllPoles
        {
            get
            {
                List<Pole> all_poles = new List<Pole>();
                all_poles.AddRange(MainCablePoles);

                // Adds the spur poles of each main-cable pole after all the main poles.
                foreach (Pole p in MainCablePoles)
                {
                    all_poles.AddRange(p.PolesOnSpurs);
                }

                return all_poles;
            }
        }

        public int AllPoleCount
        {
            get
            {
                return AllPoles.Count;
            }
        }

        public virtual Cable StartCable
        {
            get
            {
                // From CableStart, standard downstream cable is selected as representative (should generally only be one cable)
                return DownstreamCable;
            }
        }

        // Applicable to CableStart and Spur
        public Pole LastPole
        {
            get
            {
                logger.Trace("Follow cabling to find last pole starting at {0}.", ID);
                // The follow starts from this point along StartCable. A result that is not a Pole
                // is logged as an error and gives null.
                ConnectionPoint lastPole = FollowCableToLastPole(this, StartCable);

                if (lastPole is Pole)
                {
                    logger.Trace("Last pole found with ID {0}.", lastPole.ID);
                    return lastPole as Pole;
                }
                else
                {
                    logger.Error("Could not find the last Pole for the cable start: {0}:{1}", GetType(), ID);
                    return null;
                }
            }
        }

        public virtual void CalculateLoad()
        {
            // With no poles on the main cable there is nothing to load, so the calculation is
            // skipped.
            if (MainCablePoleCount > 0)
            {
                CalculateBalancedLoad(VoltageAtCtb, CalculationDirection.Original);
            }
        }

        protected void CableStartID_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Acts only on ID changes and only when the arm has a Cic. The descriptor is
            // "CicName-ArmID", and a Spur adds " : ID". For example, Cic "C1", arm "A2" and spur
            // "S3" give "C1-A2 : S3".
            if (e.PropertyName == "ID" && this.Arm.Cic != null)
            {
                var cableFromDescription = this.Arm.Cic.Name + "-" + this.Arm.ID;
                if (this is Spur)
                {
                    cableFromDescription += string.Format(" : {0}", ID);
                }
                CableEntity.CustomDescriptorExpression = cableFromDescription;
                KSProperties.SetProperty<int>(CableEntity, "USE_CUSTOM_DESCRIPTOR", 2, "CableStartID_PropertyChanged");
            }
        }
    }
}
