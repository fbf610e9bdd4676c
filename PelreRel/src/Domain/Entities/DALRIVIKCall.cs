/*
 * Holds one connection record delivered by DALRIVIK as XML and writes it to the debug log.
 * readFromXMLNode fills each property from the child element of the same name, except
 * IsInternalCall, which is read from bIsInternalCall. A missing element yields "" for text, 0 for
 * numbers and false for the flag. logCall prints the current values and turns the known JobMode
 * and JobState codes into text, so call it after readFromXMLNode to see parsed data rather than
 * the defaults of a new object.
 */
using OpenCTILibrary;
using PelteLin.NET;
using log4net;
using System;
using System.Xml;

namespace PelreRel.Domain.Entities
{
    /// <summary>
    /// Representation einer von DALRIVIK gelieferten Verbindungsinformation 
    /// (i.A. Anruf, kann aber auch Teilnehmerinformation bzw. saltus0-Login 
    /// sein)
    /// </summary>
    public class DALRIVIKCall
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Call-Infos abrufen
        /// </summary>
        public string JobKey { get; set; }
		public Int32 hTapiCall { get; set; }
		/// <summary>
		/// logCall reads 1 as inbound and 2 as outbound; any other value is logged as the bare
		/// number.
		/// </summary>
		public Int32 JobMode { get; set; }
		/// <summary>
		/// logCall reads 1 as ring, 2 as active, 3 as terminated and 4 as on hold; any other value
		/// is logged as the bare number.
		/// </summary>
		public Int32 JobState { get; set; }
		public Int32 IsBusy { get; set; }
		public string ForeignTel { get; set; }
		public string CallerIDInternational { get; set; }
		public string OwnerTel { get; set; }
		public string TelFromTapi { get; set; }
		public string RedirectingID { get; set; }
		public string ConnectedID { get; set; }
		/// <summary>
		/// Filled from the element bIsInternalCall, not IsInternalCall, through SWUtil.isStrYes.
		/// </summary>
		public bool IsInternalCall { get; set; }
		public string ConnectedIDInternational { get; set; }

        public DALRIVIKCall()
        {

        }

        /// <summary>
        /// Overwrites every property from call_node and returns true once the last one is read. For
        /// example, a node holding only &lt;JobMode&gt;2&lt;/JobMode&gt; gives JobMode 2, JobKey ""
        /// and hTapiCall 0.
        /// </summary>
        public bool readFromXMLNode(XmlNode call_node)
        {
            bool bRet = false;

            // When a step throws, for instance SelectSingleNode on a null call_node, the method
            // logs the error and returns false. Properties assigned before the failure keep their
            // new values and the rest keep their old ones.
            try
            {
                XmlNode TempNode;

                TempNode = call_node.SelectSingleNode("JobKey");
                if (TempNode != null) JobKey = TempNode.InnerText; else JobKey = "";

                TempNode = call_node.SelectSingleNode("hTapiCall");
                // Numeric fields are parsed with SWUtil.strToIntDef, with 0 passed as the default;
                // an absent element also gives 0.
                if (TempNode != null) hTapiCall = SWUtil.strToIntDef(TempNode.InnerText, 0);  else hTapiCall = 0;

                TempNode = call_node.SelectSingleNode("JobMode");
                if (TempNode != null) JobMode = SWUtil.strToIntDef(TempNode.InnerText, 0);  else JobMode = 0;

                TempNode = call_node.SelectSingleNode("JobState");
                if (TempNode != null) JobState = SWUtil.strToIntDef(TempNode.InnerText, 0);  else JobState = 0;

                TempNode = call_node.SelectSingleNode("IsBusy");
                if (TempNode != null) IsBusy = SWUtil.strToIntDef(TempNode.InnerText, 0);  else IsBusy = 0;

                TempNode = call_node.SelectSingleNode("ForeignTel");
                if (TempNode != null) ForeignTel = TempNode.InnerText; else ForeignTel = "";

                TempNode = call_node.SelectSingleNode("CallerIDInternational");
                if (TempNode != null) CallerIDInternational = TempNode.InnerText; else CallerIDInternational = "";

                TempNode = call_node.SelectSingleNode("OwnerTel");
                if (TempNode != null) OwnerTel = TempNode.InnerText; else OwnerTel = "";

                TempNode = call_node.SelectSingleNode("TelFromTapi");
                if (TempNode != null) TelFromTapi = TempNode.InnerText; else TelFromTapi = "";

                TempNode = call_node.SelectSingleNode("RedirectingID");
                if (TempNode != null) RedirectingID = TempNode.InnerText; else RedirectingID = "";

                TempNode = call_node.SelectSingleNode("ConnectedID");
                if (TempNode != null) ConnectedID = TempNode.InnerText; else ConnectedID = "";

                TempNode = call_node.SelectSingleNode("bIsInternalCall");
                // An absent element means false; the element's text is judged only by
                // SWUtil.isStrYes.
                if (TempNode != null) IsInternalCall = SWUtil.isStrYes(TempNode.InnerText); else IsInternalCall = false;

                TempNode = call_node.SelectSingleNode("ConnectedIDInternational");
                if (TempNode != null) ConnectedIDInternational = TempNode.InnerText; else ConnectedIDInternational = "";
                
                // Reached only after all thirteen lookups, so true means no step threw.
                bRet = true;

                TempNode = null;
            }
            catch (Exception exp)
            {
                log.Error("Error reading DALRIVIKCall object", exp);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Writes all fields at Debug level in a fixed order, bracketed by a header line with the
        /// JobKey and a closing dashed line.
        /// </summary>
        public void logCall()
        {
            log.Debug("---- Logging call " + this.JobKey + " from DALRIVIK");
            log.Debug("hTapiCall                " + this.hTapiCall);

            string CallInfo_JobMode = "";
            // For example, JobMode 5 logs "5", while JobMode 1 logs "1 - INBOUND".
            if (this.JobMode == 1) 
            {
                CallInfo_JobMode = "1 - INBOUND";
            } 
            else 
            {
                if (this.JobMode == 2) 
                {
                    CallInfo_JobMode = "2 - OUTBOUND";
                }
                else
                {
                    CallInfo_JobMode = this.JobMode.ToString();
                }
            }
            log.Debug("JobMode                  " + CallInfo_JobMode);

            string CallInfo_JobState = "";
            // The nested checks run in order 1 to 4; a value such as 0 falls through to its plain
            // number.
            if (this.JobState == 1) 
            {
                CallInfo_JobState = "1 - ring";
            } 
            else 
            {
                if (JobState == 2) 
                {
                    CallInfo_JobState = "2 - call active";
                } 
                else
                {
                    if (JobState == 3) 
                    {
                        CallInfo_JobState = "3 - call terminated";
                    }
                    else
                    {
                        if (JobState == 4) 
                        {
                            CallInfo_JobState = "4 - call on hold";
                        }
                        else
                        {
                            CallInfo_JobState = this.JobState.ToString();
                        }
                    }
                }
            }
            log.Debug("JobState                 " + CallInfo_JobState);

            log.Debug("IsBusy                   " + this.IsBusy);
            log.Debug("ForeignTel               " + this.ForeignTel);
            log.Debug("CallerIDInternational    " + this.CallerIDInternational);
            log.Debug("OwnerTel                 " + this.OwnerTel);
            log.Debug("TelFromTapi              " + this.TelFromTapi);
            log.Debug("RedirectingID            " + this.RedirectingID);
            log.Debug("ConnectedID              " + this.ConnectedID);
            log.Debug("IsInternalCall           " + this.IsInternalCall);
            log.Debug("ConnectedIDInternational " + this.ConnectedIDInternational);
            log.Debug("----------------------");
        }
    }
}
