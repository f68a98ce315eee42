/*
 * Models a power kit feeding one or more CICs and works out its load, PSU count and severity. With
 * redundancy, the constructor adds the first CIC and adds PSUs until the CIC's capped load fits,
 * throwing if the limit is reached. TryAdd later packs more CICs into a redundant kit, adding one
 * PSU if needed and rolling back if it still overloads. Without redundancy a kit has one PSU,
 * accepts no further CICs and reports only its bank of the first CIC. All load figures read N/A
 * while any connection of its CICs is voltage-overloaded.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlusPlusPlugin
{
    public class PowerKit
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private int powerKitId;
        private bool powerRedundancy;
        private int numberOfPsu;
        private int powerBankID;
        private List<Cic> cics = new List<Cic>();

        public PowerKit(int powerKitId, Cic cic, bool powerRedundancy, int powerBankID = 0)
        {
            this.powerKitId = powerKitId;
            this.powerRedundancy = powerRedundancy;
            // A redundant kit starts with two PSUs, a non-redundant one with a single PSU.
            this.numberOfPsu = this.powerRedundancy ? 2 : 1;
            this.powerBankID = powerBankID;
            AddCic(cic);
            logger.Debug("Created PowerKit object with ID: {0} for CIC {1}. Power redundancy: {2}, numberOfPSU: {3}, power bank ID: {4} ",
                this.powerKitId,
                cic.ID,
                this.powerRedundancy,
                this.numberOfPsu,
                this.PowerBankID
                );
        }
        public int PowerKitId { get => powerKitId; }
        public int NumberOfPsu { get => numberOfPsu; }
        public int PowerBankID { get => powerBankID; }
        public List<Cic> Cics { get => cics; }
        /// <summary>
        /// Recomputed on every read from the current PSU count, so AddPsu raises it at once.
        /// </summary>
        public double MaxLoad { get => LoadingUtility.Instance.GetPowerKitMaxLoad(powerRedundancy, numberOfPsu); }
        public string LoadOnPowerKitString { get => Cics.SelectMany(c => c.Connections).Where(a => a.VoltageOverloaded).Count() == 0 ? LoadOnPowerKit.ToString("0.00") : "N/A"; }
        public string PercentageLoadOnPowerKitString { get => Cics.SelectMany(c => c.Connections).Where(a => a.VoltageOverloaded).Count() == 0 ? PercentageLoadOnPowerKit.ToString("0.0") : "N/A"; }
        public string Detail
        {
            get
            {
                string detailString = "N/A";
                if (Cics.SelectMany(c => c.Connections).Where(a => a.VoltageOverloaded).Count() == 0)
                {
                    // For example "3xPSU + RM" for a redundant kit with 3 PSUs, otherwise "1xPSU"
                    // with "(Bank 2)" on a new line.
                    detailString = string.Format("{0}xPSU", numberOfPsu);
                    if (powerRedundancy)
                        detailString += " + RM";
                    else
                        detailString += string.Format("\n(Bank {0})", powerBankID);
                }
                return detailString;
            }
        }
        public LoadSeverity LoadSeverity
        {
            get
            {
                if (Cics.SelectMany(c => c.Connections).Where(a => a.VoltageOverloaded).Count() != 0)
                    return LoadSeverity.VoltageInvalid;
                
                // Thresholds are inclusive: a load of 30 against a maximum of 40 is 75% and counts
                // as High.
                if (PercentageLoadOnPowerKit >= 100)
                    return LoadSeverity.Overloaded;

                if (PercentageLoadOnPowerKit >= 75)
                    return LoadSeverity.High;

                return LoadSeverity.Acceptable;
            }
        }

        private double LoadOnPowerKit
        {
            get
            {
                double load = 0;
                // Redundant kits sum the total load of all their CICs; otherwise only bank
                // powerBankID of the first CIC counts.
                if (powerRedundancy)
                    load = Cics.Sum(c => c.TotalLoad);
                else
                    load = Cics[0].GetTotalLoadOnPowerBank(powerBankID);

                return load;
            }
        }

        private double PercentageLoadOnPowerKit
        {
            get
            {
                return (LoadOnPowerKit / MaxLoad) * 100;
            }
        }

        /// <summary>
        /// Returns false without adding the CIC when the kit is non-redundant. Otherwise the CIC is
        /// added tentatively, and on failure the kit's CICs and PSU count go back to their state
        /// before the call.
        /// </summary>
        public bool TryAdd(Cic cic)
        {
            logger.Debug("Trying to add CIC {0} to PowerKit {1}...", cic.ID, this.PowerKitId);
            if (powerRedundancy)
            {
                //Add the CIC to see if it will overload the power kit.
                Cics.Add(cic);

                //If the addition of the CIC's load doesn't overload...return true.
                if (PercentageLoadOnPowerKit < 100)
                {
                    logger.Debug("Successful.");
                    return true;
                }
                else
                {
                    //The power kit cannot take the CIC with its current load. Try adding a Power-Supply Unit (PSU) and test if this removes the overload.
                    logger.Debug("PowerKit overloaded.");
                    if (AddPsu())
                    {
                        //If the new load doesn't overload the power kit...return true.
                        if (PercentageLoadOnPowerKit < 100)
                        {
                            logger.Debug("Successful.");
                            return true;
                        }
                        else
                        {
                            //Even with an additional PSU, the power kit is overloaded...remove the PSU and remove the CIC.
                            logger.Debug("Addition of PSU still results in overload, removing PSU and CIC from this PowerKit.");
                            numberOfPsu--;
                            Cics.Remove(cic);
                            return false;
                        }
                    }
                    else
                    {
                        logger.Debug("Could not add PSU.");
                        //There are no more PSUs for the power kit...remove the CIC from the power kit.
                        Cics.Remove(cic);
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only the capped load of this one CIC is compared with MaxLoad, which grows with each PSU
        /// added. If AddPsu fails first, the exception is thrown with the CIC already in Cics.
        /// </summary>
        private bool AddCic(Cic cic)
        {
            Cics.Add(cic);
            if (powerRedundancy)
            {
                //Cap the load for a single CIC at the maximum CIC load.
                double cicMax = LoadingUtility.Instance.GetCicMaxLoad(true);
                double cicLoad = cic.TotalLoad < cicMax ? cic.TotalLoad : cicMax;

                logger.Debug("Total Load: {0} against max load for powerkit: {1}.", cicLoad, MaxLoad);

                while (cicLoad > MaxLoad)
                {
                    if (!AddPsu())
                    {
                        var exception = new InvalidOperationException("An attempt was made to add a PSU to a power kit that exceeds it limits.");
                        logger.Error(exception, "Trying to add {0} to kit {1}: CIC Max Load: {2}, Total Capped Load: {3}, Power Available: {4}", cic.ID, this.powerKitId, cicMax, cicLoad, MaxLoad);
                        throw exception;
                    }
                }

                logger.Debug("Total Load: {0} against max load for powerkit: {1}.", cicLoad, MaxLoad);
            }

            return true;
        }
        /// <summary>
        /// Only allowed for redundant kits below ProductReader.MaxRedundantPsuPerPowerKit;
        /// otherwise it logs a warning and leaves the count unchanged.
        /// </summary>
        private bool AddPsu()
        {
            if (powerRedundancy && numberOfPsu < ProductReader.MaxRedundantPsuPerPowerKit)
            {
                numberOfPsu++;
                logger.Debug("PSU added to PowerKit. Number PSUs now: {0}", numberOfPsu);
                return true;
            }
            else
            {
                logger.Warn("Attempting to add PSU to a kit that is not possible: Power Redundancy: {0}, current number of PSUs in kit: {1}, max PSUs for redundant kit: {2}.", powerRedundancy, numberOfPsu, ProductReader.MaxRedundantPsuPerPowerKit);
                return false;
            }
        }
    }
    
}
