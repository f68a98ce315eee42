using JalroTix.Framework.Interactivity.Core;
using System;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Base class dedicated to functions applicable to all Node classes, including Ragnodes and feasibly any other type of Node needed in the future. 
    /// This allows us to add an ordered list of Node to a group of Node (JunctionNode).
    /// </summary>
    public abstract class Node
    {
        protected string nodeIdentifier;     //We use protected here so that secondary node can use the same variables
        protected int version;

        private string phase;
        private string nodeName;

        /// <summary>
        /// Always reads the primary node's identifier and version. RagNode replaces them for a
        /// secondary node.
        /// </summary>
        public Node(double orientation, Feature featureEntity)
        {
            FeatureEntity = featureEntity;

            Orientation = orientation;

            nodeIdentifier = KSProperties.GetNodeIdentifier(featureEntity, false);

            version = KSProperties.GetNodeVersion(featureEntity, false);

            Phase = KSProperties.GetProperty<string>(featureEntity, "PHASE");
            NodeName = KSProperties.GetProperty<string>(featureEntity, "NODE_NAME");
        }  

        #region Public Properties

        public Feature FeatureEntity { get; }

        public double Orientation { get; }

        public virtual string NodeIdentifier
        {
            get
            {
                return nodeIdentifier;
            }
            internal set
            {
                nodeIdentifier = value;
                KSProperties.SetNodeIdentifier(FeatureEntity, value, false);      //Secondary node will always be false here because this is the base class
            }
        }

        public virtual int Version
        {
            get
            {
                return version;
            }
            internal set
            {
                version = value;
                KSProperties.SetNodeVersion(FeatureEntity, value, false);     //Secondary node will always be false here because this is the base class
            }
        }

        /// <summary>
        /// Version 0 means the node has never been versioned.
        /// </summary>
        public bool IsVersioned => version != 0;

        public string Phase
        {
            // A null value is stored as null but read back as string.Empty.
            get => phase ?? string.Empty;

            protected set                       //Need protected ability for secondary node to set its own value
            {
                if (value != null) phase = value.Trim();      //This is to endure that there are no line breaks or extra spacings which could be on the left and right, this will double check against any manual/mistakenly space adding to the attribute of nodes
                else phase = value;
            }
        }

        public string NodeName
        {
            // Same rule as Phase: a null name reads back as string.Empty.
            get => nodeName ?? string.Empty;

            protected set                         //Need protected ability for secondary node to set its own value
            {
                // Same trimming as Phase, so stray spaces or line breaks in the NODE_NAME
                // attribute don't end up in the name.
                if (value != null) nodeName = value.Trim();      
                else nodeName = value;
            }
        }

        public string OrderID { get; internal set; }

        #endregion
    }
}
