// Stand-in for the SCOM 2007 SDK and its management server, with only the members that ralreDexIntegration calls.
// The management group named serverName keeps its monitoring objects and their alerts in <serverName>.xml in the working folder;
// an object nested in another is contained in it.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement
{
    public class ManagementGroupConnectionSettings
    {
        internal readonly string serverName;

        public ManagementGroupConnectionSettings(string serverName)
        {
            // Only the server name is kept, so Domain, UserName and Password never take part in
            // connecting in this stub, unlike the SDK, which signs in with them.
            this.serverName = serverName;
        }

        public string Domain { get; set; }
        public string UserName { get; set; }
        public SecureString Password { get; set; }
    }

    public class ManagementGroup
    {
        private readonly string storeFile;
        private readonly XDocument store;

        //connect using the current account; a server without a store cannot be reached
        public ManagementGroup(string serverName)
        {
            storeFile = serverName + ".xml";
            store = XDocument.Load(storeFile);
        }

        //the credentials are taken as given
        public ManagementGroup(ManagementGroupConnectionSettings settings) : this(settings.serverName)
        {
        }

        public MonitoringClass GetMonitoringClass(SystemMonitoringClass systemClass)
        {
            return new MonitoringClass();
        }

        public ReadOnlyCollection<PartialMonitoringObject> GetPartialMonitoringObjects(MonitoringClass monitoringClass)
        {
            // The class argument is ignored and every object in the store is returned at any
            // depth, unlike the SDK, which returns only objects of the given class.
            return store.Root.Descendants("MonitoringObject").Select(element => new PartialMonitoringObject(element, storeFile)).ToList().AsReadOnly();
        }
    }
}

namespace Microsoft.EnterpriseManagement.Common
{
    public enum TraversalDepth
    {
        OneLevel,
        Recursive
    }
}

namespace Microsoft.EnterpriseManagement.Configuration
{
    public enum SystemMonitoringClass
    {
        PartialMonitoringObject
    }

    public class MonitoringClass
    {
    }
}

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public class PartialMonitoringObject
    {
        private readonly XElement element;
        private readonly string storeFile;

        internal PartialMonitoringObject(XElement element, string storeFile)
        {
            this.element = element;
            this.storeFile = storeFile;
        }

        public ReadOnlyCollection<MonitoringAlert> GetMonitoringAlerts(MonitoringAlertCriteria criteria, TraversalDepth traversalDepth)
        {
            //Recursive also takes the alerts of the objects contained in this one
            return (traversalDepth == TraversalDepth.Recursive ? element.Descendants("Alert") : element.Elements("Alert")).Select(alert => new MonitoringAlert(alert, storeFile)).Where(criteria.Matches).ToList().AsReadOnly();
        }
    }

    //understands one form: Property = 'value', with '' standing for a quote inside the value
    public class MonitoringAlertCriteria
    {
        private readonly string property;
        private readonly string value;

        public MonitoringAlertCriteria(string criteria)
        {
            Match match = Regex.Match(criteria, @"^\s*(\w+)\s*=\s*'((?:[^']|'')*)'\s*$");
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported criteria: " + criteria);
            }
            property = match.Groups[1].Value;
            value = match.Groups[2].Value.Replace("''", "'");
        }

        internal bool Matches(MonitoringAlert alert)
        {
            Object alertValue = typeof(MonitoringAlert).GetProperty(property).GetValue(alert, null);
            return String.Equals(Convert.ToString(alertValue), value, StringComparison.OrdinalIgnoreCase);
        }
    }

    //each property is read from the attribute of the same name in the store
    public class MonitoringAlert
    {
        private readonly XElement element;
        private readonly string storeFile;

        internal MonitoringAlert(XElement element, string storeFile)
        {
            this.element = element;
            this.storeFile = storeFile;
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                XAttribute attribute = element.Attribute(property.Name);
                if (attribute != null)
                {
                    property.SetValue(this, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(attribute.Value), null);
                }
            }
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public byte ResolutionState { get; set; }
        public string Owner { get; set; }
        public string TicketId { get; set; }
        public string CustomField1 { get; set; }
        public string CustomField2 { get; set; }
        public string CustomField3 { get; set; }
        public string CustomField4 { get; set; }
        public string CustomField5 { get; set; }
        public string CustomField6 { get; set; }
        public string CustomField7 { get; set; }
        public string CustomField8 { get; set; }
        public string CustomField9 { get; set; }
        public string CustomField10 { get; set; }

        //save the alert's values to the store and add the comment to its history
        public void Update(string comment)
        {
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                element.SetAttributeValue(property.Name, property.GetValue(this, null));
            }
            element.Add(new XElement("History", comment));
            element.Document.Save(storeFile);
        }
    }
}
