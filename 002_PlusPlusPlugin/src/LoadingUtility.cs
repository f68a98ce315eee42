/*
 * Computes maximum current limits for an arm, a CIC power bank, a whole CIC, a cabinet and a power
 * kit by selecting and combining static ratings read from ProductReader. The selection depends on
 * whether redundancy is on and on how many PSUs form a kit. A 2- or 3-PSU kit has its own rating,
 * and any other count falls back to the 2-PSU rating. Non-redundant limits multiply the single-PSU
 * rating by a PSU count. The only shared state is the lazily created instance;
 * GetCicBankMaxCurrent calls GetCicMaxLoad to cap a bank rating.
 */
using System.Windows;

namespace PlusPlusPlugin
{
    public class LoadingUtility
    {
        /// <summary>
        /// Stays null until Instance is first read, which then creates and keeps one object for
        /// every later read.
        /// </summary>
        private static LoadingUtility instance;

        public LoadingUtility() { }

        /// <summary>
        /// Returns the single LoadingUtility instance.
        /// </summary>
        public static LoadingUtility Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LoadingUtility();
                }
                return instance;
            }
        }

        /// <summary>
        /// Low-power arms get their own rating whatever the redundancy flag says. Other arms get
        /// the CIC bank rating when redundant, or the rating of a single non-redundant PSU
        /// otherwise.
        /// </summary>
        public double GetArmMaxCurrent(bool redundancy, ArmType armType)
        {
            double currentMaxValue = 0;
            if (armType == ArmType.LowPowerArm)
            {
                currentMaxValue = ProductReader.CicLowPowerArmMaxCurrent;
            }
            else
            {
                if (redundancy)
                {
                    currentMaxValue = ProductReader.CicPowerBankMaxCurrent;
                }
                else
                {
                    currentMaxValue = ProductReader.NonRedundantPsuMaxCurrent;
                }
            }

            return currentMaxValue;
        }

        /// <summary>
        /// Gets the Max Load of a CIC power bank.
        /// </summary>
        /// <param name="redundancy">True or False.</param>
        /// <param name="forBank1LowPowerArm">True or False.</param>
        /// <param name="forPowerCalculation">True to limit the value to the Max Load of the CIC.</param>
        /// <returns>Returns the Max Load available (A).</returns>
        public double GetCicBankMaxCurrent(bool redundancy, bool forBank1LowPowerArm = false, bool forPowerCalculation = false)
        {
            double currentMaxValue = 0;

            // The low-power special rating takes precedence over both redundancy and forPowerCalculation.
            if (forBank1LowPowerArm)
            {
                return ProductReader.CicPowerBank1LowPowerMaxCurrent;
            }

            if (redundancy)
            {
                currentMaxValue = ProductReader.CicPowerBankMaxCurrent;
                if (forPowerCalculation)
                {
                    // Caps the bank rating at the whole-CIC limit. For example, a bank rating of
                    // 20 with a CIC limit of 15 yields 15, while a bank rating of 10 stays 10.
                    currentMaxValue = currentMaxValue > GetCicMaxLoad(redundancy) ? GetCicMaxLoad(redundancy) : currentMaxValue;
                }

            }
            else
            {
                // forPowerCalculation has no effect in this branch, so the single-PSU rating is
                // returned uncapped.
                currentMaxValue = ProductReader.NonRedundantPsuMaxCurrent;
            }

            return currentMaxValue;
        }

        /// <summary>
        /// Gets the Max Load of a CIC.
        /// </summary>
        /// <param name="redundancy">True or False.</param>
        /// <returns>Returns the Max Load available (A).</returns>
        public double GetCicMaxLoad(bool redundancy)
        {
            double currentMaxValue = 0;

            if (redundancy)
            {
                // The product's maximum kit size picks the rating; any count other than 2 or 3
                // uses the 2-PSU rating.
                switch (ProductReader.MaxRedundantPsuPerPowerKit)
                {
                    case 2:
                        currentMaxValue = ProductReader.Redundant2PsuKitMaxCurrent;
                        break;
                    case 3:
                        currentMaxValue = ProductReader.Redundant3PsuKitMaxCurrent;
                        break;
                    default:
                        currentMaxValue = ProductReader.Redundant2PsuKitMaxCurrent;
                        break;
                }
            }
            else
            {
                // Without redundancy every PSU adds its full rating; for example, 5 per PSU times
                // 4 PSUs per CIC gives 20.
                currentMaxValue = ProductReader.NonRedundantPsuMaxCurrent * ProductReader.MaxNonRedundantPsuPerCic;
            }

            return currentMaxValue;
        }

        /// <summary>
        /// Gets the Max Load of a Cabinet.
        /// </summary>
        /// <param name="powerRedundancy">True or False.</param>
        /// <returns>Returns the Max Load available (A).</returns>
        public double GetCabinetMaxLoad(bool powerRedundancy)
        {
            double currentMaxValue = 0;

            if (powerRedundancy)
            {
                // Integer division drops leftover PSUs. For example, 7 PSUs in kits of 3 gives 2
                // kits, and the seventh PSU adds nothing. A kit size of zero throws
                // DivideByZeroException here.
                int powerKitCount = ProductReader.CabinetMaxPSU / ProductReader.MaxRedundantPsuPerPowerKit;
                switch (ProductReader.MaxRedundantPsuPerPowerKit)
                {
                    case 2:
                        currentMaxValue = ProductReader.Redundant2PsuKitMaxCurrent * powerKitCount;
                        break;
                    case 3:
                        currentMaxValue = ProductReader.Redundant3PsuKitMaxCurrent * powerKitCount;
                        break;
                    default:
                        currentMaxValue = ProductReader.Redundant2PsuKitMaxCurrent * powerKitCount;
                        break;
                }
            }
            else
            {
                // Every cabinet PSU contributes its full rating, with no grouping into kits.
                currentMaxValue = ProductReader.NonRedundantPsuMaxCurrent * ProductReader.CabinetMaxPSU;
            }

            return currentMaxValue;
        }

        /// <summary>
        /// Returns the limit of one kit whose size the caller supplies, instead of the product
        /// maximum that GetCicMaxLoad reads.
        /// </summary>
        public double GetPowerKitMaxLoad(bool powerRedundancy, int psusInKit = 2)
        {
            double currentMaxValue = 0;

            if (powerRedundancy)
            {
                switch (psusInKit)
                {
                    case 2:
                        currentMaxValue = ProductReader.Redundant2PsuKitMaxCurrent;
                        break;
                    case 3:
                        currentMaxValue = ProductReader.Redundant3PsuKitMaxCurrent;
                        break;
                    default:
                        currentMaxValue = ProductReader.Redundant2PsuKitMaxCurrent;
                        break;
                }
            }
            else
            {
                // Without redundancy psusInKit is ignored and the result is a single PSU's rating.
                currentMaxValue = ProductReader.NonRedundantPsuMaxCurrent;
            }

            return currentMaxValue;
        }
    }
}
