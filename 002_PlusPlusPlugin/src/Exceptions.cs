/*
 * Defines five serializable exception types that only carry a message, so callers tell failures
 * apart by type. Agd throws MissingProductDataException when the product list has no AGD part
 * number.
 */
using System;

namespace PlusPlusPlugin
{
    [Serializable]
    public class SpurAssociationException : Exception
    {
        public SpurAssociationException(string message) : base(message) { }
    }

    [Serializable]
    public class VersionedCicException : Exception
    {
        public VersionedCicException(string message) : base(message) { }
    }

    [Serializable]
    public class NodeIDCreationException : Exception
    {
        public NodeIDCreationException(string message) : base(message) { }
    }

    [Serializable]
    public class BoxSignAllocationException : Exception
    {
        public BoxSignAllocationException(string message) : base(message) { }
    }

    [Serializable]
    public class MissingProductDataException : Exception
    {
        public MissingProductDataException(string message) : base(message) { }
    }
}
