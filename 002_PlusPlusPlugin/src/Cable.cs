using NLog;

namespace PlusPlusPlugin
{
    public class Cable
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        // The Cable class represents a cable element, which has two endpoints and a length

        // A cable has two ends, end0 and end1

        // Initialises the cable with a type, ends, length, and looks up its resistance per metre
        public Cable(string type, ConnectionPoint end0, ConnectionPoint end1, double length)
        {
            ends[0] = end0;
            ends[1] = end1;
            this.length = length;
            // Looked up once here, so the value stays fixed for the life of this cable.
            resistancePerMeter = ProductReader.Instance.GetCableResistance(type);
        }

        // Returns the length of the cable
        public double Length
        {
            get { return length; }
        }

        // Returns the resistance per metre of the cable
        public double Resistance
        {
            // This is per metre, not the total; a 50 m cable at 0.01 per metre gives 0.5.
            get { return resistancePerMeter; }
        }

        // Returns the voltage drop of the cable
        // Requires a connection point so we know which end of the cable the voltage drop is needed for
        public double GetVoltageDrop(ConnectionPoint cableEnd)
        {
            // Only ends[1] selects the forward drop; ends[0], and any point that is not an end of
            // this cable, get the reverse drop.
            if (cableEnd == ends[1])
                return voltageDrop;
            return voltageDropReverse;
            
        }


        // Sets the voltage drop across this cable
        public void SetVoltageDrop(ConnectionPoint cableEnd, double voltageDrop)
        {
            // Like the getter, any point other than ends[1], including one not on this cable,
            // overwrites the reverse drop.
            if (cableEnd == ends[1])
                this.voltageDrop = voltageDrop;
            else
                voltageDropReverse = voltageDrop;          
        }

        // Returns the other end of the cable, from the given end
        public ConnectionPoint OtherEnd(ConnectionPoint thisEnd)
        {
            // Stays null when the given point is at neither end, so callers must check the result.
            ConnectionPoint otherEnd = null;

            if (thisEnd == ends[0])
            {
                otherEnd = ends[1];
            }
            else if (thisEnd == ends[1])
            {
                otherEnd = ends[0];
            }
            else
            {
                logger.Warn("{0} {1} does not exist at either end of this cable with ends {2}:{3} - {4}:{5}.", thisEnd.GetType(), thisEnd.ID, ends[0].GetType(), ends[0].ID, ends[1].GetType(), ends[1].ID );
            }

            return otherEnd;
        }

        private double length;
        private double resistancePerMeter;
        private double voltageDrop;
        private double voltageDropReverse;
        private ConnectionPoint[] ends = new ConnectionPoint[2];
    }
}
