using OpenCTILibrary;
using OpenCTILibrary.Domain.Entities;
using log4net;

namespace PelreRel.Domain.Entities
{
    /// <summary>
    /// Jeder von DALRIVIK gelieferte Anruf und jede von der Telephonieengine gelieferte Nummer
    /// besitzt eine eigene CallId - sobald wir ein Telefonat zwischen genau zwei
    /// verschiedenen Teilnehmern haben, teilen sich allerdings beide Telehphonieanlagen
    /// (des Anlagenglobus, bzw. des Dynamics-CRM-Servers) den gemeinsamen Anruf!
    /// 
    /// Ist also der Dynamics-CRM-Server Empfaenger des Anrufes, so liefert DALRIVIK die Anrufinfos
    /// mit seiner eigenen CallId (und wird ggfs. die Anrufdatei entsprechend anhaengen) - 
    /// und auch die Telephonieengine des Globus liefert eine CallId, welche von PelreRel
    /// aufgefangen wird - jedoch weichen die Informationen wesentlich voneinander ab:
    /// 
    /// DALRIVIK liefert uns nach Anwahl eine passende Nummer im internationalen Format mit
    /// fuehrendem +, welche innerhalb des Anlagenglobus natuerlich nicht in dieser
    /// Form gewaehlt werden kann - ausserdem gibt es fuer DALRIVIK und dieser Telephonieengine
    /// verschiedene CallIds.
    /// 
    /// Die einzige Moeglichkeit hier etwas zu aendern besteht darin, beide CallIds gegeneinander
    /// abzugleichen, die DALRIVIK-Infos als Quelle zu akzeptieren, die Globusangaben jedoch von Hand
    /// so zu veraendern(globuskonform), dass der intern vorgegeben Format nicht verlassen wird.
    /// </summary>
    public class SwitchedCallId
    {
        /// <summary>
        /// Links the TAPI call id of the telephony engine to the call id kept on the CRM side,
        /// together with the action that belongs to it, so that later engine events can be matched
        /// to the DALRIVIK call.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public int callIdTAPI { get; set; }
        public string callIdSF { get; set; }
        public OpenCTIObject_Action action { get; set; }

        /// <summary>
        /// Stores the pair without checking it, and logs the mapping at Info level as it is
        /// created.
        /// </summary>
        public SwitchedCallId(int callid_tapi, string callid_sf, OpenCTIObject_Action anAction)
        {
            this.callIdTAPI = callid_tapi;
            this.callIdSF = callid_sf;
            this.action = anAction;

            log.Info("From now on the TAPI-CallId " + this.callIdTAPI + " will be transformed to SF-Managed CallId " + this.callIdSF + ".");
        }
    }
}
