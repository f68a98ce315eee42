/*
 * Models a point on a cabled DC run (arm, pole or spur) and computes load along that run. Arm,
 * Spur and the last poles are found by walking cables through each cable's OtherEnd and each
 * pole's OtherCable, with spurs jumped through their StartingPoint. Each point holds two Loading
 * objects, one for the forward and one for the reverse direction. A calculation starts at the last
 * pole and walks back toward the arm, summing pole and spur currents and adding each cable's
 * voltage drop to the next upstream point's voltage. CalculateBalancedLoad reruns that walk with
 * new starting voltages until the end voltage sits just under a target.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PlusPlusPlugin
{
    public abstract class ConnectionPoint : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Default starting voltage at the last pole, and the voltage every spur is first
        /// calculated from before it is rebalanced.
        /// </summary>
        protected const double SystemNominalVoltage = 28;
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private string id;
        /// <summary>
        /// Set from the starting point in the constructor when one is given; the public setters can
        /// replace it later.
        /// </summary>
        private Cable upstreamCable;
        private Cable downstreamCable;

        /// <summary>
        /// Null means this point is its own starting point; see StartingPoint.
        /// </summary>
        private ConnectionPoint startingPoint;

        /// <summary>
        /// Both Loading objects are created before anything can read them, so LoadingWorstCase and
        /// the cumulative properties never see null.
        /// </summary>
        public ConnectionPoint(ConnectionPoint startingPoint = null)
        {
            Loading = new Loading();
            LoadingReverse = new Loading();

            if (startingPoint != null)
            {
                StartingPoint = startingPoint;
                // Takes the starting point's upstream cable as it is now; if that point's
                // UpstreamCable is reassigned later, this field keeps the old cable.
                this.upstreamCable = StartingPoint.UpstreamCable;
            }

            // StartingPoint never returns null (it falls back to this), so the log call can
            // dereference it. At this point id has not been set yet.
            logger.Debug("{0} created with id: {1}. Starting Point is {2}:{3}.", this.GetType(), id, StartingPoint.GetType(), StartingPoint.ID);
        }

        #region Properties

        public string ID
        {
            get { return id; }
            protected set
            {
                this.id = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ID"));
            }
        }

        public Cable UpstreamCable
        {
            get { return upstreamCable; }
            set {  upstreamCable = value;} 
        }
        public Cable DownstreamCable
        {
            get { return downstreamCable; }
            set { downstreamCable = value;} 
        }

        /// <summary>
        /// The loading (forward) direction for this connection point. Should not be used for reverse calcs.
        /// </summary>
        public Loading Loading { get; set; }

        /// <summary>
        /// Virtual so a subtype can supply its own reverse loading; it is written only by
        /// reverse-direction calculations.
        /// </summary>
        public virtual Loading LoadingReverse { get; set; }

        /// <summary>
        /// Picks the reverse loading only when the owning arm calculates in reverse and this point
        /// is not on a spur, because spurs are always calculated forward. With no Arm found, the
        /// null-conditional makes the test false and the forward Loading is used.
        /// </summary>
        public Loading LoadingWorstCase
        {
            get
            {
                if(this.Arm?.CalculationDirection is CalculationDirection.Reverse && this.IsOnSpur == false)
                {
                        return LoadingReverse;
                }
                else
                {
                    return Loading;
                }
            }
        }


        /// <summary>
        /// Both cumulative values come from LoadingWorstCase, so they switch with the arm's
        /// calculation direction.
        /// </summary>
        public double CumulativeVoltage
        {
            get
            {
                return LoadingWorstCase.CumulativeVoltage;
            }
        }

        public double CumulativeCurrent
        {
            get
            {
                return LoadingWorstCase.CumulativeCurrent;
            }
        }

        /// <summary>
        /// Percentage load calculated on cumulative current not voltage drop.
        /// </summary>
        public double PercentageLoadOnArm
        {
            // Below the CTB voltage the result is a current ratio, for example 5A over a MaxLoad
            // of 20A gives 25. At or above it the result is a voltage ratio of at least 100. Arm
            // is needed only in the current branch, and there it must not be null.
            get
            {
                double percentage;
                if (CumulativeVoltage < ProductReader.VoltageAtCtb) //Using cumulative as LCL stops calc at 27.8V
                {
                    percentage = (CumulativeCurrent / Arm.MaxLoad) * 100;
                }
                else
                {
                    percentage = (CumulativeVoltage / ProductReader.VoltageAtCtb) * 100;
                }
                return percentage;
            }
        }

        /// <summary>
        /// Read only.
        /// </summary>
        public Arm Arm
        {
            get
            {
                // Each read walks the cabling again from StartingPoint, so the result follows the
                // current cable links and nothing is cached.
                logger.Trace("Follow cabling to find Arm starting at {0}:{1}", StartingPoint.GetType(), StartingPoint.ID);
                ConnectionPoint arm = FollowCableToArm(StartingPoint, UpstreamCable);
                if (arm is Arm)
                {
                    logger.Trace("Arm found with ID {0}.", arm.ID);
                    return arm as Arm;
                }
                else
               {                    
                    logger.Debug("Could not find the Arm from connection point: {0}:{1}", StartingPoint.GetType(), StartingPoint.ID);
                    return null;
                }
            }
        }

        /// <summary>
        /// Walks the same way as Arm but stops at the first Spur reached. IsOnSpur and
        /// LoadingWorstCase trigger this walk on every read.
        /// </summary>
        public Spur Spur
        {
            get
            {

                logger.Trace("Follow cabling to find Spur starting at {0}:{1}", StartingPoint.GetType(), StartingPoint.ID);
                ConnectionPoint spur = FollowCableToSpur(StartingPoint, UpstreamCable);
                if (spur is Spur)
                {
                    logger.Trace("Spur found with ID {0}.", spur.ID);
                    return spur as Spur;
                }
                else
                {
                    logger.Debug("Could not find the Spur from connection point: {0}:{1}", StartingPoint.GetType(), StartingPoint.ID);
                    return null;
                }
            }
        }

        public bool IsOnSpur
        {
            get { return this.Spur != null; }
        }

        /// <summary>
        /// Walks down the downstream cable from this point itself, not from StartingPoint, and
        /// returns the last point reached before an Arm or a bare cable end.
        /// </summary>
        public Pole LastPoleDownstream
        {
            get
            {

                logger.Trace("Follow cabling to find last pole downstream starting at {0}:{1}", this.GetType(), this.ID);
                ConnectionPoint pole = FollowCableToLastPole(this, DownstreamCable);
                if (pole is Pole)
                {
                    logger.Trace("Last pole found with ID {0}.", pole.ID);
                    return pole as Pole;
                }
                else
                {
                    logger.Error("Could not find the last Pole for the cable start: {0}:{1}", this.GetType(), this.ID);
                    return null;
                }
            }
        }

        public Pole LastPoleUpstream
        {
            get
            {

                logger.Trace("Follow cabling to find last pole upstream starting at {0}:{1}", this.GetType(), this.ID);
                // A spur's last pole is always reached through its downstream cable, so the
                // upstream walk is skipped for spurs.
                if(this is Spur)
                {
                    logger.Trace("Finding LastPole on a Spur so upstream is not relevant, therefore override here and return LastPoleDownstream.");
                    return LastPoleDownstream;
                }
                ConnectionPoint pole = FollowCableToLastPole(this, UpstreamCable);
                if (pole is Pole)
                {
                    logger.Trace("Last pole found with ID {0}.", pole.ID);
                    return pole as Pole;
                }
                else
                {
                    logger.Error("Could not find the last Pole for the cable start: {0}:{1}", this.GetType(), this.ID);
                    return null;
                }
            }
        }

        public ConnectionPoint StartingPoint
        {
            // Falls back to this, so traversals from a point created without a starting point
            // begin at itself.
            get 
            {
                if(this.startingPoint == null)
                {
                    return this;
                }
                else
                {
                    return startingPoint; 
                } 
            }
            protected set { startingPoint = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns the cable on the other side of this point, or null if the given cable is
        /// attached to neither side. The upstream side is tested first, so a null argument matches
        /// whichever side is unset, checking upstream before downstream.
        /// </summary>
        public Cable OtherCable(Cable thisCable)
        {
            Cable result = null;
            if (thisCable == this.upstreamCable)
            {
                result = this.downstreamCable;
            }
            else if (thisCable == this.downstreamCable)
            {
                result = this.upstreamCable;
            }
            return result;
        }

        /// <summary>
        /// Returns the point reached just before an Arm, so the Arm itself is never returned. At a
        /// Pole the walk continues on that pole's other cable. At a Spur it jumps to the spur's
        /// StartingPoint and carries on up that point's upstream cable. A cable with no far end
        /// stops the walk and returns the last point reached.
        /// </summary>
        protected static ConnectionPoint FollowCableToLastPole(ConnectionPoint current, Cable direction)
        {
            ConnectionPoint result = current;
            Cable loopCable = direction;
            while (loopCable != null)
            {
                ConnectionPoint next = loopCable.OtherEnd(result);
                if (next != null)
                {
                    if (next is Arm)
                    {
                        // Returning result rather than next keeps the last pole as the answer when
                        // the cable's far end is the arm.
                        return result;
                    }
                    else if (next is Pole)
                    {
                        loopCable = (next as Pole).OtherCable(loopCable);
                    }
                    else if (next is Spur)
                    {
                        // Replaces the spur with its starting point, so the walk continues along
                        // the run the spur hangs from, and result becomes that point.
                        next = (next as Spur).StartingPoint;
                        loopCable = next.UpstreamCable;
                    }
                    result = next; ;
                }
                else
                {
                    loopCable = null;
                }
            }
            return result;
        }

        /// <summary>
        /// From a Cable follows the upstream cabling until it locates an Arm.
        /// </summary>
        /// <returns>The Arm if found, otherwise the last connection point reached.</returns>
        /// <param name="direction">The starting Cable.</param>
        protected static ConnectionPoint FollowCableToArm(ConnectionPoint current, Cable direction)
        {
            // An Arm asking for its own Arm gets itself, without any walk.
            if (current is Arm)
            {
                return current;
            }
             ConnectionPoint result = current;
             Cable loopCable = direction;
            while (loopCable != null)
            {
                ConnectionPoint next = loopCable.OtherEnd(result);
                if (next != null)
                {
                    if (next is Arm)
                    {
                        // The arm is returned as soon as it is met. If the walk ends without one,
                        // the last point reached is returned, and the Arm property turns that into
                        // null.
                        return next;
                    }
                    else if (next is Pole)
                    {
                        loopCable = (next as Pole).OtherCable(loopCable);
                    }
                    else if (next is Spur)
                    {
                        // Spurs are passed through the same way as in FollowCableToLastPole, so a
                        // point on a spur still reaches the arm of the run the spur branches from.
                        next = (next as Spur).StartingPoint;
                        loopCable = next.UpstreamCable;
                    }
                    result = next; ;
                }
                else
                {
                    loopCable = null;
                }
            }
            return result;
        }

        /// <summary>
        /// A Spur returns itself, which makes IsOnSpur true for every Spur. Otherwise the walk goes
        /// through poles until it meets a Spur or an Arm, and the Spur property returns null unless
        /// the point it ends on is a Spur.
        /// </summary>
        protected static ConnectionPoint FollowCableToSpur(ConnectionPoint current, Cable direction)
        {
            if (current is Spur)
            {
                return current;
            }
            ConnectionPoint result = current;
            Cable loopCable = direction;
            while (loopCable != null)
            {
                ConnectionPoint next = loopCable.OtherEnd(result);
                if (next != null)
                {
                    if (next is Spur)
                    {
                        return next;
                    }
                    else if (next is Pole)
                    {
                        loopCable = (next as Pole).OtherCable(loopCable);
                    }
                    else if (next is Arm)
                    {
                        // Meeting an Arm ends the walk, and the Arm becomes the result, which the
                        // Spur property reports as null.
                        loopCable = null;
                        result = null;
                    }
                    result = next; ;
                }
                else
                {
                    loopCable = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Runs one load calculation and then, if the resulting voltage at this point is below
        /// targetVoltage and not yet within 0.05V under it, searches for a new starting voltage at
        /// the last pole by halving an interval. If no current flows, or the voltage already
        /// reaches the target, nothing is adjusted.
        /// </summary>
        protected void CalculateBalancedLoad(double targetVoltage, CalculationDirection calculationDirection = CalculationDirection.Original, double startingVoltage = SystemNominalVoltage)
        {
            logger.Debug("Calculating balanced load at {0}:{1} in the {2} direction to target voltage {3:0.0000}V starting at voltage {4:0.0000}V...",this.GetType(), this.ID, calculationDirection, targetVoltage, startingVoltage);
            //Run a normal calculation first.
            Loading loading = Loading;
            // The loading is chosen once; each rerun below writes into the same object, so the
            // loop condition sees the fresh values.
            if(calculationDirection is CalculationDirection.Reverse)
            {
                loading = LoadingReverse;
            }

            CalculateLoadFromConnectionPoint(startingVoltage, calculationDirection);

            if(loading.CumulativeCurrent > 0 && loading.CumulativeVoltage < targetVoltage)
            {
                //If voltage was not reached in LCL calcs then we got to this point using current too, therefore need to balance
                if (IsVoltageBalanced(loading.CumulativeVoltage, targetVoltage))
                {
                    logger.Debug("Voltage {0:0.0000}V balanced to target {1:0.0000}V.", loading.CumulativeVoltage, targetVoltage);
                }
                else
                {
                    // Example: target 28V, first result 27.5V gives bounds 28 and 27.5, and the
                    // next start is 27.75V. If that run ends above 28V, the upper bound becomes
                    // 27.75 and the lower becomes (28 + 27.75) / 2 = 27.875 with the default
                    // starting voltage.
                    double upperVoltageBound = targetVoltage;
                    double lowerVoltageBound = loading.CumulativeVoltage; //What was computed from LCL calcs

                    do
                    {
                        // An overshoot moves the upper bound down to the last tried start. An
                        // undershoot moves the lower bound halfway up toward the upper one.
                        if (loading.CumulativeVoltage > targetVoltage)
                        {
                            upperVoltageBound = lowerVoltageBound;
                            lowerVoltageBound = (startingVoltage + upperVoltageBound) / 2;
                        }
                        else
                        {
                            lowerVoltageBound = (upperVoltageBound + lowerVoltageBound) / 2;
                        }
                        logger.Trace("Voltage {0:0.0000}V not at target {1:0.0000}V. Recalculating using starting voltage of {2:0.0000}V...", loading.CumulativeVoltage, targetVoltage, lowerVoltageBound);
                        CalculateLoadFromConnectionPoint(lowerVoltageBound, calculationDirection);
                    } while (IsVoltageBalanced(loading.CumulativeVoltage, targetVoltage) == false);
                }

            }
        }

        /// <summary>
        /// Sets one pole's current, its cumulative current and the voltage of the next point
        /// upstream. It needs the next pole downstream (in the chosen direction) to be calculated
        /// already, and this pole's voltage to be set. In reverse, the roles of the two cables are
        /// swapped and LoadingReverse is used throughout.
        /// </summary>
        private static void CalculateLoadForPole(Pole pole, CalculationDirection calculationDirection = CalculationDirection.Original)
        {

            logger.Debug("Calculating load for pole {0} in direction {1}...", pole.ID, calculationDirection);

            Loading loading = pole.Loading;
            Cable downstreamCable = pole.DownstreamCable;
            Cable upstreamCable = pole.UpstreamCable;
            if (calculationDirection is CalculationDirection.Reverse)
            {
                loading = pole.LoadingReverse;
                downstreamCable = pole.UpstreamCable;
                upstreamCable = pole.DownstreamCable;
            }

            // Current comes from the pole's power and its present voltage. Example: 56W at 28V
            // gives 2A.
            loading.CurrentRequiredForPole = pole.Power / loading.CumulativeVoltage;
            logger.Trace("Current required for pole {0} is {1:0.0000}A, based on power {2}W and voltage {3:0.0000}V at pole.", pole.ID, loading.CurrentRequiredForPole, pole.Power, loading.CumulativeVoltage);
            
            ConnectionPoint next = downstreamCable != null ? downstreamCable.OtherEnd(pole) : null;
            // Reaching an Arm or a bare cable end means this is the end of the run, and the pole
            // carries only its own current and its spurs'.
            if (next != null && next is Arm == false)
            {
                // The downstream neighbour's cumulative current is read from the loading that
                // matches the direction, so the forward and reverse totals never mix.
                double nextCurrent = next.Loading.CumulativeCurrent;
                if (calculationDirection is CalculationDirection.Reverse)
                {
                    nextCurrent = next.LoadingReverse.CumulativeCurrent;
                }
                loading.CumulativeCurrent = loading.CurrentRequiredForPole + nextCurrent;
            }
            else
            {
                loading.CumulativeCurrent = loading.CurrentRequiredForPole;
            }

            // Spur currents are read through CumulativeCurrent, which for a spur is its forward
            // Loading, because spurs are always calculated forward.
            foreach (Spur spur in pole.Spurs)
            {
                loading.CumulativeCurrent += spur.CumulativeCurrent;
            }
            logger.Trace("Cumulative current at pole {0} including {1} spurs is {2:0.0000}A.", pole.ID, pole.Spurs.Count, loading.CumulativeCurrent);
            // The pole must have a cable on its upstream side in the chosen direction;
            // dereferencing a missing one throws. Example: 2A through 10m of 0.01 ohm cable gives
            // 2 * (10 * 0.01 * 2) = 0.4V.
            double voltageDrop = loading.CumulativeCurrent * (upstreamCable.Length * upstreamCable.Resistance * 2);
            upstreamCable.SetVoltageDrop(pole, voltageDrop);
            logger.Trace("Voltage drop calculated as {0:0.0000}V from cumulative current {1:0.0000}A * (cable length {2:0.0000}m * resistance {3:0.0000}Ohms * 2).", voltageDrop, loading.CumulativeCurrent, upstreamCable.Length, upstreamCable.Resistance);

            ConnectionPoint upstreamConnection = upstreamCable.OtherEnd(pole);
            if(calculationDirection == CalculationDirection.Original)
            {
                // The upstream point's voltage is this pole's voltage plus the drop, so voltage
                // rises step by step toward the arm. With the 0.4V example and 27.6V at this pole,
                // the next point gets 28V.
                upstreamConnection.Loading.CumulativeVoltage = loading.CumulativeVoltage + upstreamCable.GetVoltageDrop(pole);
                logger.Trace("Setting upstream cumulative voltage to {0:0.0000}V.", upstreamConnection.Loading.CumulativeVoltage);
            }
            else
            {
                upstreamConnection.LoadingReverse.CumulativeVoltage = loading.CumulativeVoltage + upstreamCable.GetVoltageDrop(pole);
                logger.Trace("Setting upstream cumulative voltage to {0:0.0000}V.", upstreamConnection.LoadingReverse.CumulativeVoltage);
            }
        }

        /// <summary>
        /// Balanced means strictly below the target and less than 0.05V under it. With a 28V
        /// target, 27.96V is balanced, while 28.01V and 27.9V are not. The non-short-circuit &amp;
        /// still evaluates both operands, which has no side effects here.
        /// </summary>
        private bool IsVoltageBalanced(double armVoltage, double targetVoltage)
        {
            return (armVoltage < targetVoltage & Math.Abs(targetVoltage - armVoltage) < 0.05);
        }

        /// <summary>
        /// Walks from the last pole back toward this point, calculating each pole in turn. At each
        /// pole it also calculates that pole's spurs and rebalances all of them against the highest
        /// voltage found. When the walk reaches this point, the last calculated pole's current is
        /// copied onto this point if it is a Spur or an Arm.
        /// </summary>
        private void CalculateLoadFromConnectionPoint(double startingVoltage = SystemNominalVoltage, CalculationDirection calculationDirection = CalculationDirection.Original)
        {
            ConnectionPoint next = this.LastPoleDownstream;
            if (calculationDirection is CalculationDirection.Reverse)
            {
                // Reverse calculations start at the far end reached through the upstream cable, so
                // the walk runs the other way along the same cables.
                next = this.LastPoleUpstream;
            }
            if (next != null)
            {
                logger.Debug("Calculating load at this connection point {0}:{1} in the {2} direction using starting voltage {3:0.0000}V at pole {4}...", this.GetType(), this.ID, calculationDirection, startingVoltage, next.ID);
                Loading nextLoading = next.Loading;
                if (calculationDirection is CalculationDirection.Reverse)
                {
                    nextLoading = next.LoadingReverse;
                }

                if (next != null)
                {
                    // The chosen starting voltage is placed at the last pole, and every upstream
                    // voltage is built from it by CalculateLoadForPole.
                    nextLoading.CumulativeVoltage = startingVoltage;
                    // The last point found must be a Pole. Any other type makes this cast null and
                    // the property access throws.
                    Cable cable = (next as Pole).UpstreamCable;
                    if(calculationDirection is CalculationDirection.Reverse)
                    {
                        cable = (next as Pole).DownstreamCable;
                    }
                    while (cable != null)
                    {
                        ConnectionPoint connection = cable.OtherEnd(next);
                        if (connection != null)
                        {
                            if (next is Pole)
                            {
                                Pole pole = next as Pole;
                                CalculateLoadForPole(pole, calculationDirection);

                                //Collect all the connection points so can sort by voltage CumulativeVoltage highest (typically look for Spur first when searching).
                                List<ConnectionPoint> balancedConnections = new List<ConnectionPoint>();
                                balancedConnections.Add(next);
                                ConnectionPoint highestConnection = next;
                                // Each spur is recalculated forward from nominal voltage before
                                // the comparison, so its CumulativeVoltage reflects its own load.
                                foreach (Spur spur in pole.Spurs)
                                {
                                    balancedConnections.Add(spur);
                                    spur.CalculateLoadFromConnectionPoint(SystemNominalVoltage, CalculationDirection.Original);      //Assume spurs always forward direction.
                                    if(spur.CumulativeVoltage > highestConnection.CumulativeVoltage)
                                    {
                                        highestConnection = spur;
                                    }
                                }
                                logger.Debug("Found highest voltage at this connection point as {0:0.0000}V for {1}.", highestConnection.CumulativeVoltage, highestConnection.GetType());
                                //Remove highest cumulative voltage to reduce calculation, good chance its going to be a spur as they are  first in the list
                                balancedConnections.Remove(highestConnection);

                                foreach (ConnectionPoint con in balancedConnections)
                                {
                                    // When this point is itself one of the spurs, its last pole's
                                    // starting voltage is raised to the highest voltage directly
                                    // instead of starting a nested balance of the same
                                    // calculation.
                                    if (this == con) //If on the spur!
                                    {
                                        nextLoading.CumulativeVoltage = highestConnection.CumulativeVoltage;
                                        logger.Debug("Spur off end of {0}:{1} so setting its cumulative voltage to {2:0.0000}V.", this.GetType(), this.ID, highestConnection.CumulativeVoltage);
                                    }
                                    else
                                    {
                                        // Spurs are balanced forward and poles in the current
                                        // direction. Each balance reruns that point's own walk
                                        // from nominal voltage.
                                        con.CalculateBalancedLoad(highestConnection.CumulativeVoltage, con is Spur ? CalculationDirection.Original : calculationDirection, SystemNominalVoltage);
                                
                                    }
                                }
                                
                                // Spur currents changed during balancing, so the pole's cumulative
                                // current and the upstream voltage are computed again. When a spur
                                // was highest, the pole was already rebalanced above.
                                if (pole.Spurs.Count > 0 && highestConnection is Pole)
                                {
                                    logger.Debug("Recalculating load for pole {0} due to spur recalculations.", pole.ID);
                                    CalculateLoadForPole(pole, calculationDirection);
                                }                          
                            }
                            // The walk ends when the next connection is this point, or when this
                            // point is itself the current point.
                            if (connection == this || this == next)
                            {
                                logger.Debug("Calculations complete for connection point {0}:{1}. Cumulative current {2:0.0000}A and cumulative voltage {3:0.0000}V.",this.GetType(), this.ID, this.CumulativeCurrent, this.CumulativeVoltage);
                                if (connection is Spur || connection is Arm)
                                {
                                    if(calculationDirection == CalculationDirection.Original)
                                    {
                                        // The arm or spur takes the last pole's cumulative current
                                        // as its total. Its voltage was already set by
                                        // CalculateLoadForPole.
                                        connection.Loading.CumulativeCurrent = next.Loading.CumulativeCurrent;
                                        logger.Debug("Calculations complete for {0}:{1} in {2} direction. Total current {3:0.0000}A and voltage {4:0.0000}V.", connection.GetType(), connection.ID, calculationDirection, next.Loading.CumulativeCurrent, next.Loading.CumulativeVoltage);
                                    }
                                    else
                                    {
                                        connection.LoadingReverse.CumulativeCurrent = next.LoadingReverse.CumulativeCurrent;
                                        logger.Debug("Calculations complete for {0}:{1} in {2} direction. Total current {3:0.0000}A and voltage {4:0.0000}V.", connection.GetType(), connection.ID, calculationDirection, connection.LoadingReverse.CumulativeCurrent, connection.LoadingReverse.CumulativeVoltage);
                                    }
                                    
                                }
                                cable = null;
                            }
                            else if (connection is Pole)
                            {
                                // Only a Pole leads on. Any other connection that is not this
                                // point keeps the same cable, and the next pass looks at that
                                // cable's other end from the new point.
                                cable = (connection as Pole).OtherCable(cable);
                            }
                            // The reached connection becomes the current point, so the next
                            // OtherEnd lookup moves one cable further toward this point.
                            next = connection;
                        }
                        else
                        {
                            cable = null;
                        }
                    }
                }
            }
            else
            {
                logger.Debug("Could not calculated load from connection point {0}:{1} in the {2} direction using starting voltage {3:0.0000}V as LastPoleUpstream not found.", this.GetType(), this.ID, calculationDirection, startingVoltage);
            }
        }

        #endregion
    }
}
