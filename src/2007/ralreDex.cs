using System;
using System.Collections.ObjectModel;
using System.Security;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace GarleVio
{
    /// <summary>
    /// Command-line bridge that reads or updates one SCOM 2007 alert by ID, writing results to
    /// standard output and failures to standard error with exit code 99.
    /// </summary>
    public class GarleVioIntegration
    {
        /// <summary>
        /// Arguments by position: logDebugInfo, simpleLogin, serverName, domain, userName,
        /// password, alertID, action, then a property name or history comment, an optional update
        /// value and an optional owner. Too few arguments throws inside the try and ends in exit
        /// code 99.
        /// </summary>
        static void Main(string[] args)
        {
            // Created before the try so that the catch can log through it.
            GarleVioIntegration scomIntegration = new GarleVioIntegration();
            try
            {
                
                //parse the command-line arguments
                
                //whether to log debug messages or not
                bool logDebugInfo = Boolean.Parse(args[0]);
                
                //whether to connect using the current account instead of the supplied credentials
                bool simpleLogin = Boolean.Parse(args[1]);
                
                //the name of the SCOM 2007 server
                string serverName = args[2];
                
                //the SCOM 2007 domain name
                string domain = args[3];
                
                //the username of the SCOM 2007 account
                string userName = args[4];
                
                //the password of the SCOM 2007 account
                string password = args[5];

                //a unique alert ID
                string alertID = args[6];

                //the action to take
                string action = args[7];

                //the alert property to get, only used when the action is getAlertProperty
                string alertProperty = null;

                //the comment to add, only used when action is not getAlertProperty
                string historyComment = null;

                //only used when the action = updateResolutionState
                object updateValue = null;

                //the owner to set when the resolution state is changed from New to another resolution state
                string owner = null;

                //if the action is to retrieve a property from the alert
                bool actionIsGetAlertProperty = action.Equals("getAlertProperty");
                
                if (actionIsGetAlertProperty)
                {
                     alertProperty = args[8];
                }
                else
                {
                    historyComment = args[8];

                    // The update value and owner are optional and stay null when absent.
                    if (args.Length > 9)
                    {
                        updateValue = args[9];
                    }

                    if (args.Length > 10)
                    {
                        owner = args[10];
                    }
                }
                
                //log arguments that have been passed to the tool
                if (logDebugInfo)
                {
                    scomIntegration.LogMessageToFile("Arguments passed to ralreDexIntegration:");
                    scomIntegration.LogMessageToFile("simpleLogin = " + simpleLogin);
                    scomIntegration.LogMessageToFile("serverName = " + serverName);
                    scomIntegration.LogMessageToFile("domain = " + domain);
                    scomIntegration.LogMessageToFile("userName = " + userName);
                    scomIntegration.LogMessageToFile("alertID = " + alertID);
                    scomIntegration.LogMessageToFile("action = " + action);
                    if (actionIsGetAlertProperty) {
                        scomIntegration.LogMessageToFile("alertProperty = " + alertProperty);
                    } else {
                        scomIntegration.LogMessageToFile("historyComment = " + historyComment);
                        scomIntegration.LogMessageToFile("updateValue = " + updateValue);
                        scomIntegration.LogMessageToFile("owner = " + owner);
                    }
                }
                
                //check to see if the server name has been set
                bool errorWithCredentials = serverName == null || serverName.Length <= 0; 

                //only validate domain, username, and password, when simple login is not used
                if (!simpleLogin)
                {
                    // Reached only without simple login. With simple login only the server name is
                    // checked, so action, property and comment pass unvalidated.
                    errorWithCredentials = errorWithCredentials || (domain == null || domain.Length <= 0);
                    errorWithCredentials = errorWithCredentials || (userName == null || userName.Length <= 0);
                    errorWithCredentials = errorWithCredentials || (password == null || password.Length <= 0);
                    
                    //check action to be taken plus alertProperty or historyComment, depending on the action chosen
                    errorWithCredentials = errorWithCredentials || (action == null || action.Length <= 0);
                    if (actionIsGetAlertProperty) {
                        errorWithCredentials = errorWithCredentials || (alertProperty == null || alertProperty.Length <= 0);
                    } else {                                            
                        errorWithCredentials = errorWithCredentials || (historyComment == null || historyComment.Length <= 0);
                    }
                }
                
                //do not connect to operations manager,
                //if any of the log in information is wrong
                if (errorWithCredentials)
                {
                    String msg = Environment.NewLine + "One of the following is not configured correctly to develop a connection:";
                    msg = msg + Environment.NewLine + "simpleLogin : " + simpleLogin;
                    msg = msg + Environment.NewLine + "serverName : " + serverName;
                    msg = msg + Environment.NewLine + "domain : " + domain;
                    msg = msg + Environment.NewLine + "userName : " + userName;
                    // The password is masked here, and it is never written to the debug log.
                    msg = msg + Environment.NewLine + "password : " + (String.IsNullOrEmpty(password) ? "" : "********");
                    msg = msg + Environment.NewLine + "action : " + action;
                    if (actionIsGetAlertProperty) {
                        msg = msg + Environment.NewLine + "alertProperty : " + alertProperty;
                    } else {
                        msg = msg + Environment.NewLine + "historyComment : " + historyComment;
                    }
                    Console.Error.WriteLine(msg);
                    // The same exit code as the exception path, so callers cannot tell the two
                    // failures apart.
                    Environment.Exit(99);
                }
                
                ManagementGroup managementGroup = null;
                
                if (simpleLogin)
                {
                    
                    //attempt to connect to the SCOM 2007 management server,
                    //using the current account. This assumes that integration 
                    //is installed on the SCOM console itself and that the 
                    //current user is set to Administrator on the SCOM Server
                    managementGroup = new ManagementGroup(serverName);
                    
                } else {
                    
                    //attempt to connect to the SCOM 2007 management server, 
                    //using the supplied domain, user name, and password
                    ManagementGroupConnectionSettings managementGroupInfo = new  ManagementGroupConnectionSettings(serverName);
                    managementGroupInfo.Domain = domain;
                    managementGroupInfo.UserName = userName;
                    
                    // The connection settings take the password only as a SecureString, built one
                    // character at a time.
                    SecureString passwordString = new SecureString();
                    char[] passwordChars = password.ToCharArray();
                    foreach (char c in passwordChars)
                    {
                        passwordString.AppendChar(c);
                    }
                    
                    managementGroupInfo.Password = passwordString;

                    managementGroup = new ManagementGroup(managementGroupInfo);
                }

                //retrieve partial monitoring objects
                MonitoringClass monitoringClass = managementGroup.GetMonitoringClass(Microsoft.EnterpriseManagement.Configuration.SystemMonitoringClass.PartialMonitoringObject);
                ReadOnlyCollection<PartialMonitoringObject> partials = managementGroup.GetPartialMonitoringObjects(monitoringClass);
            
                //whether an alert with the given ID has been found
                bool alertFound = false;

                //cycle through partial monitoring objects
                foreach (PartialMonitoringObject partial in partials)
                {
                    //retrieve the MonitoringAlerts for this partial monitoring object
                    MonitoringAlertCriteria alertCriteria = new MonitoringAlertCriteria("Id = '" + alertID.Replace("'", "''") + "'");
                    // Quotes in the ID are doubled so it stays inside the quoted literal, e.g. a'b
                    // becomes 'a''b'. The same query runs against every partial monitoring object.
                    ReadOnlyCollection<MonitoringAlert> alertCollection = partial.GetMonitoringAlerts(alertCriteria, TraversalDepth.OneLevel);

                    //cycle through monitoring alerts
                    foreach (MonitoringAlert alert in alertCollection)
                    {
                        // Every match in every partial object is handled, so an alert returned
                        // under more than one object is read or updated once per return.
                        alertFound = true;

                        //get the alert property
                        if (actionIsGetAlertProperty)
                        {
                            // Reflection needs the exact public property name, case-sensitive. An
                            // unknown name makes GetProperty return null, and the call then fails
                            // into the catch below.
                            Object alertPropertyValue = alert.GetType().GetProperty(alertProperty).GetValue(alert, null);
                            Console.WriteLine(alertPropertyValue);
                        }
                        else
                        {
                            //perform the remaining actions
                            if (action.Equals("updateResolutionState"))
                            {
                                //only used when the action = updateResolutionState
                                alert.ResolutionState = Byte.Parse((string) updateValue);
                                // The owner is replaced only when a non-empty eleventh argument
                                // was given. The resolution state above must parse as a byte from
                                // 0 to 255, or the parse throws.
                                if(owner != null && owner != "")
                                {
                                    alert.Owner = owner;
                                }                                                                
                            }
                            else if (action.Equals("updateTicketId"))
                            {
                                // Without a tenth argument updateValue is null, and the ticket ID
                                // is set to null.
                                alert.TicketId = (string)updateValue;
                            }
                            else if (action.StartsWith("updateCustom")) 
                            {
                                // Any action starting with updateCustom lands here even if no
                                // field matches it, and the update still runs.
                                scomIntegration.setCustomFields(action, alert, updateValue);
                            }
                            
                            //save any changes 
                            alert.Update(historyComment);
                            // Reached for any action once Update has run, including names that
                            // matched no branch, where only the history comment is saved.
                            Console.WriteLine(action + " executed successfully.");
                        }
                    }
                }

                // Thrown here so the not-found case is logged and exits with 99 through the catch
                // below.
                if (!alertFound)
                {
                    throw new Exception("No alert was found with ID " + alertID);
                }
                
                //log completion
                if (logDebugInfo)
                {
                    scomIntegration.LogMessageToFile("Interaction with SCOM 2007 completed successfully.");
                }
                
            } 
            catch(Exception e)
            {
                //log the exception message in the log file
                scomIntegration.LogMessageToFile("An exception has occurred please review the following message");
                scomIntegration.LogMessageToFile(e.ToString());

                //return an error code to the calling application 
                System.Console.Error.WriteLine("An exception has occurred please review the following message:" + System.Environment.NewLine);
                System.Console.Error.WriteLine(e.ToString());
                System.Environment.Exit(99);
            }
        }
        
        /// <summary>
        /// The log path is relative to the working directory, and File.Create throws when the log
        /// folder does not exist there.
        /// </summary>
        public void LogMessageToFile(string msg) 
        {
            //get the path of the log file
            string debugFile = "log/ralreDexIntegrationLog.txt";
                        
            //create a file if it doesnt already exist
            if (!System.IO.File.Exists(debugFile)) 
            {
                // Closing the new file releases its handle before AppendText opens it again.
                System.IO.File.Create(debugFile).Close();
            } 
            
            //prepare to write to the log file
            System.IO.StreamWriter sw = System.IO.File.AppendText(debugFile);
            try 
            {
                //write the message to the log file
                string logMessage = String.Format("{0:G}: {1}.", System.DateTime.Now, msg);
                // Each line holds the current time in the culture's general format, then the
                // message and a period, e.g. "5/1/2010 3:04:05 PM: action = updateTicketId.".
                sw.WriteLine(logMessage);
            } 
            finally 
            {
                //close the stream
                sw.Close();
            }            
        }
        
        /// <summary>
        /// Only the exact names updateCustom1 to updateCustom10 change a field. Any other suffix
        /// leaves the alert as it was.
        /// </summary>
        private void setCustomFields(string action, MonitoringAlert alert, Object updateValue)
        {
            if (action.Equals("updateCustom1"))
            {
                alert.CustomField1 = (string) updateValue;
            }
            else if (action.Equals("updateCustom2"))
            {
                alert.CustomField2 = (string) updateValue;
            }
            else if (action.Equals("updateCustom3"))
            {
                alert.CustomField3 = (string) updateValue;
            }
            else if (action.Equals("updateCustom4"))
            {
                alert.CustomField4 = (string) updateValue;
            }
            else if (action.Equals("updateCustom5"))
            {
                alert.CustomField5 = (string) updateValue;
            }
            else if (action.Equals("updateCustom6"))
            {
                alert.CustomField6 = (string) updateValue;
            }
            else if (action.Equals("updateCustom7"))
            {
                alert.CustomField7 = (string) updateValue;
            }
            else if (action.Equals("updateCustom8"))
            {
                alert.CustomField8 = (string) updateValue;
            }
            else if (action.Equals("updateCustom9"))
            {
                alert.CustomField9 = (string) updateValue;
            }
            else if (action.Equals("updateCustom10"))
            {
                alert.CustomField10 = (string) updateValue;
            }                   
        }
    }
}
