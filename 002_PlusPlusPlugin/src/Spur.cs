using KSFeature = JalroTix.Framework.Interactivity.Features;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Inherits from CableStart and just like Arm, is dedicated to a start cable section connecting from a Pole. Later instances of Spur can also connect from another Spur.
    /// </summary>
    public class Spur : CableStart
    {
        #region Private Fields
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region Construction

        public Spur(KSFeature.Cable cableEntity, Pole pole) : base(cableEntity, pole)
        {
            Arm.PropertyChanged += CableStartID_PropertyChanged;        //Subscribe as a start cable id will also carry if an arm it is spurred on goes onto another pole
            PropertyChanged += CableStartID_PropertyChanged;

            // A non-empty stored spurred-from ID means the spur is already linked to a node. An
            // empty or null ID marks a new spur to auto connect.
            ID = KSProperties.GetSpurredFromID(cableEntity);

            if (!string.IsNullOrEmpty(ID))
            {
                logger.Debug("Previous spur {0} found from pole {1}.", ID, pole.ID);
            }
            else
            {
                logger.Debug("New spur created from pole {0} will attempt auto connect.", pole.ID);
            }
        } 
        #endregion

        #region Public Properties

        /// <summary>
        /// A spur reports the same loading in both directions.
        /// </summary>
        public override Loading LoadingReverse => Loading;

        public bool IsSmartloopSpur { get; set; } 

        #endregion

        #region Public Functions
        /// <summary>
        /// Updates spurred off node ID in the property - This ID corresponds to the node ID (could be parent node ID (no letter suffix to it, or a secondary node ID (Excludes any letter suffix e.g 'b')
        /// </summary>
        /// <param name="nodeID">NodeID of the node the spur is being added to</param>
        internal void UpdateAssociatedNodeID(string nodeID)
        {
            // ID and the stored cable property are updated together so the link is kept when the
            // drawing is read again.
            ID = nodeID;
            KSProperties.SetSpurredFromID(CableEntity, nodeID);
        } 
        #endregion
    }
}
