// Stand-in for Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel (the AppLocker policy
// model): the policy document with its rule collections, and path, publisher and hash rules that
// write themselves as AppLocker policy XML (<AppLockerPolicy Version="1"><RuleCollection Type=".."
// EnforcementMode=".."> with FilePathRule, FilePublisherRule and FileHashRule elements, the format
// the agent also writes by hand). Only what ProtectMeFromLocky (282) calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;

namespace Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel
{
    public enum AppLockerRuleActionType
    {
        Allow,
        Deny
    }

    /// <summary>Written into the EnforcementMode attribute of a rule collection.</summary>
    public enum EnforcementMode
    {
        NotConfigured,
        Enabled,
        AuditOnly
    }

    public enum FileHashType
    {
        Sha256
    }

    /// <summary>A rule id, a GUID.</summary>
    public class Id
    {
        private readonly Guid value;

        public Id(Guid value)
        {
            this.value = value;
        }

        public static Id NewId()
        {
            return new Id(Guid.NewGuid());
        }

        public override string ToString()
        {
            return value.ToString();
        }
    }

    /// <summary>An AppLocker policy document.</summary>
    public class AppLockerPolicy
    {
        private readonly XDocument document;

        private AppLockerPolicy(XDocument document)
        {
            this.document = document;
        }

        public static AppLockerPolicy FromXml(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            if (doc.Root == null || doc.Root.Name.LocalName != "AppLockerPolicy")
            {
                throw new FormatException("Not an AppLocker policy: the root element is not AppLockerPolicy");
            }
            return new AppLockerPolicy(doc);
        }

        private XElement find(string collectionType)
        {
            return document.Root.Elements("RuleCollection")
                .FirstOrDefault(c => string.Equals((string)c.Attribute("Type"), collectionType, StringComparison.OrdinalIgnoreCase));
        }

        public bool HasRuleCollection(string collectionType)
        {
            return find(collectionType) != null;
        }

        /// <summary>Adds an empty, not configured collection of the type (Exe, Msi, Script, Dll, Appx).</summary>
        public void CreateRuleCollection(string collectionType)
        {
            if (HasRuleCollection(collectionType))
            {
                throw new InvalidOperationException("The policy already has a " + collectionType + " rule collection");
            }
            document.Root.Add(new XElement("RuleCollection",
                new XAttribute("Type", collectionType),
                new XAttribute("EnforcementMode", EnforcementMode.NotConfigured)));
        }

        public void DeleteRuleCollection(string collectionType)
        {
            XElement collection = find(collectionType);
            if (collection == null)
            {
                throw new InvalidOperationException("The policy has no " + collectionType + " rule collection");
            }
            collection.Remove();
        }

        public string ToXml()
        {
            return document.Root.ToString();
        }
    }

    /// <summary>What the three rule kinds share: the attributes and the Conditions element.</summary>
    public abstract class RuleXml
    {
        private readonly Id id;
        private readonly string name;
        private readonly string description;
        private readonly SecurityIdentifier userOrGroup;
        private readonly AppLockerRuleActionType action;
        protected readonly List<XElement> conditions = new List<XElement>();

        protected RuleXml(Id id, string name, string description, SecurityIdentifier userOrGroup, AppLockerRuleActionType action)
        {
            this.id = id;
            this.name = name;
            this.description = description;
            this.userOrGroup = userOrGroup;
            this.action = action;
        }

        /// <summary>The rule element, named after the rule class.</summary>
        public string ToXml()
        {
            return new XElement(GetType().Name,
                new XAttribute("Id", id),
                new XAttribute("Name", name ?? string.Empty),
                new XAttribute("Description", description ?? string.Empty),
                new XAttribute("UserOrGroupSid", userOrGroup.Value),
                new XAttribute("Action", action),
                new XElement("Conditions", conditions)).ToString(SaveOptions.DisableFormatting);
        }
    }

    public class FilePath
    {
        internal readonly string Path;

        public FilePath(string path)
        {
            Path = path;
        }
    }

    public class FilePathCondition
    {
        internal readonly XElement Element;

        public FilePathCondition(FilePath path)
        {
            Element = new XElement("FilePathCondition", new XAttribute("Path", path.Path));
        }
    }

    public class FilePathRule : RuleXml
    {
        public FilePathRule(Id id, string name, string description, SecurityIdentifier userOrGroup, AppLockerRuleActionType action)
            : base(id, name, description, userOrGroup, action)
        {
        }

        public void AddCondition(FilePathCondition condition)
        {
            conditions.Add(condition.Element);
        }
    }

    public class FileVersion
    {
        internal readonly string Version;

        /// <summary>A version "a.b.c.d", or "*" for any.</summary>
        public FileVersion(string version)
        {
            Version = version;
        }
    }

    /// <summary>A version range; a missing bound is "*" (open).</summary>
    public class FileVersionRange
    {
        internal readonly XElement Element;

        public FileVersionRange(FileVersion low, FileVersion high)
        {
            Element = new XElement("BinaryVersionRange",
                new XAttribute("LowSection", low == null ? "*" : low.Version),
                new XAttribute("HighSection", high == null ? "*" : high.Version));
        }
    }

    public class FilePublisherCondition
    {
        internal readonly XElement Element;

        public FilePublisherCondition(string publisherName, string productName, string binaryName, FileVersionRange versionRange)
        {
            Element = new XElement("FilePublisherCondition",
                new XAttribute("PublisherName", publisherName ?? "*"),
                new XAttribute("ProductName", productName ?? "*"),
                new XAttribute("BinaryName", binaryName ?? "*"),
                versionRange.Element);
        }
    }

    public class FilePublisherRule : RuleXml
    {
        public FilePublisherRule(Id id, string name, string description, SecurityIdentifier userOrGroup, AppLockerRuleActionType action)
            : base(id, name, description, userOrGroup, action)
        {
        }

        public void AddCondition(FilePublisherCondition condition)
        {
            conditions.Add(condition.Element);
        }
    }

    /// <summary>A file hash as AppLocker writes it: Data is "0x" and the hex digits.</summary>
    public class FileHash
    {
        private readonly FileHashType hashType;

        public FileHash(FileHashType hashType, string hashDataString)
        {
            this.hashType = hashType;
            HashDataString = hashDataString;
        }

        public string HashDataString { get; private set; }
        public string SourceFileName { get; set; }
        public long SourceFileLength { get; set; }

        internal XElement ToElement()
        {
            return new XElement("FileHash",
                new XAttribute("Type", hashType.ToString().ToUpperInvariant()),
                new XAttribute("Data", HashDataString),
                new XAttribute("SourceFileName", SourceFileName ?? string.Empty),
                new XAttribute("SourceFileLength", SourceFileLength));
        }
    }

    public class FileHashCondition
    {
        internal readonly XElement Element = new XElement("FileHashCondition");

        public void AddHash(FileHash hash)
        {
            Element.Add(hash.ToElement());
        }
    }

    public class FileHashRule : RuleXml
    {
        public FileHashRule(Id id, string name, string description, SecurityIdentifier userOrGroup, AppLockerRuleActionType action)
            : base(id, name, description, userOrGroup, action)
        {
        }

        public void AddCondition(FileHashCondition condition)
        {
            conditions.Add(condition.Element);
        }
    }
}
