/*
 * Applies an XML package to the instrument configuration data held by the configuration service,
 * then saves it. Each child of the root names a property of XfeConfigurationData. Text values are
 * converted and set directly, while elements with children set properties on the object that
 * property currently holds. Failures are caught and logged per value and per element, and the save
 * runs once after all elements.
 */
using System;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;

namespace Xfe.Services.Content
{
    public class InstrumentConfigurationItemDeployer : IDeployContent
    {
        #region IDeployContent

        public void DeployContent(IPackageContent pkg)
        {
            XmlContentPackage xcp = pkg as XmlContentPackage;
            if (xcp == null)
            {
                return;
            }
            // Every property found below is read from and written to this object.
            var icData = ConfigurationService.InstrumentConfigurationData as XfeConfigurationData;
            try
            {
                XElement xe = XDocument.Parse(xcp.Payload).Root;
                foreach (var ice in xe.Elements())
                {
                    try
                    {
                        string sName = ice.Name.LocalName;
                        // Element names are matched to public property names exactly. An element
                        // with no matching property is skipped without a log entry.
                        var typeProp = typeof(XfeConfigurationData).GetProperty(sName);
                        if (typeProp != null)
                        {
                            var pType = typeProp.PropertyType;
                            var pObject = typeProp.GetValue(icData, null);
                            // Only the first level of children is treated as properties; for
                            // example, <Outer><Inner>3</Inner></Outer> sets Inner on the object
                            // that Outer holds, and the children of Inner are not walked as
                            // properties.
                            if(ice.HasElements)
                            {
                                // Subtags
                                // Only go one level deep here for new
                                foreach (var se in ice.Elements())
                                {
                                    string ssName = se.Name.LocalName;
                                    var stypeProp = pType.GetProperty(ssName);
                                    if (stypeProp != null)
                                    {
                                        try
                                        {
                                            // Convert.ChangeType turns the element text into the
                                            // property type, so "3" becomes the int 3. Text it
                                            // cannot convert throws, and the error is logged with
                                            // that property left unchanged. A null parent object
                                            // also makes this throw.
                                            stypeProp.SetValue(pObject, Convert.ChangeType(se.Value, stypeProp.PropertyType), null);
                                        }
                                        catch(Exception ex)
                                        {
                                            TraceHelper.WriteError("DeployContent; While processing Instrument Configuration changes: {0}", ex);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    var v = Convert.ChangeType(ice.Value, typeProp.PropertyType);
                                    typeProp.SetValue(icData, v, null);
                                }
                                catch(Exception ex)
                                {
                                    TraceHelper.WriteError("DeployContent; While processing Instrument Configuration changes: {0}", ex);
                                }
                            } 
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("DeployContent; While processing element {0}: {1}", ice.Name.LocalName, ex);
                    }
                }
                // This runs even when some values failed. A payload that does not parse goes
                // straight to the outer catch, and nothing is saved.
                ConfigurationService.SaveInstrumentConfigurationData();
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("DeployContent; While processing Instrument Configuration changes: {0}", ex);
            }
        }
        #endregion

        #region Properties

        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        #endregion
    }
}
