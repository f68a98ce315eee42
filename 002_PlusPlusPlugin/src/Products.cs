using System.Collections.Generic;
using System.Xml.Serialization;

namespace PlusPlusPlugin.Products
{
    /// <summary>
    /// The product list (ProductList/ProductList.xml) as read by ProductReader.
    /// </summary>
    [XmlRoot("productList")]
    public class ProductList
    {
        public EquipmentList equipment;
        public EquipmentAccessoryList equipmentAccessories;
        public NodeList nodes;
        public CableList cables;
        public ControllerList controllers;
        public ControllerAccessoryList controllerAccessories;
        public ControllerStoolList controllerStools;
        public PartNumberDescriptionList partNumberDescriptions;
        public DescriptionModifierList descriptionModifiers;
    }

    public class EquipmentList { [XmlElement("equipment")] public Equipment[] equipment; }
    public class EquipmentAccessoryList { [XmlElement("equipmentAccessory")] public EquipmentAccessory[] equipmentAccessory; }
    public class NodeList { [XmlElement("node")] public Node[] node; }
    public class CableList { [XmlElement("cable")] public Cable[] cable; }
    public class ControllerList { [XmlElement("controller")] public Controller[] controller; }
    public class ControllerAccessoryList { [XmlElement("controllerAccessory")] public ControllerAccessory[] controllerAccessory; }
    public class ControllerStoolList { [XmlElement("controllerStool")] public ControllerStool[] controllerStool; }
    public class PartNumberDescriptionList { [XmlElement("partNumberEntry")] public PartNumberEntry[] partNumberEntry; }
    public class DescriptionModifierList { [XmlElement("descriptionModifier")] public DescriptionModifier[] descriptionModifier; }
    public class PartNumberList { [XmlElement("partNumber")] public List<string> partNumber = new List<string>(); }

    /// <summary>
    /// Product references to nodes, components or accessories.
    /// </summary>
    public class ProductRefList { [XmlElement("productRef")] public List<string> productRef = new List<string>(); }

    /// <summary>
    /// An equipment entry; entityType is the drawing's TYPE, power is in W.
    /// </summary>
    public class Equipment
    {
        [XmlAttribute] public string entityType, productRef;
        [XmlAttribute] public double power;
        public PartNumberList partNumbers;
        public ProductRefList nodes, components, accessories;
    }

    public class EquipmentAccessory
    {
        [XmlAttribute] public string id, productRef, partNumber;
        [XmlAttribute] public double power;
    }

    public class Node
    {
        [XmlAttribute] public string productRef;
        [XmlAttribute] public double power;
    }

    /// <summary>
    /// A cable entry; resistanceOhms is per metre of core.
    /// </summary>
    public class Cable
    {
        [XmlAttribute] public string entityType, productRef, partNumber;
        [XmlAttribute] public double resistanceOhms;
    }

    public class Controller
    {
        [XmlAttribute] public string entityType, variant, productRef, partNumber;
        public ProductRefList components;
    }

    public class ControllerAccessory { [XmlAttribute] public string id, productRef, partNumber; }
    public class ControllerStool { [XmlAttribute] public string id, variant, productRef, partNumber; }
    public class PartNumberEntry { [XmlAttribute] public string partNumber, description; }
    public class DescriptionModifier { [XmlAttribute] public string id, description; }
}
