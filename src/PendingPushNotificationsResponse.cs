/*
 * Serializable reply holding the pending push notifications and an error text that starts empty;
 * the list stays null until AcquireNotifications assigns it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Zalneza.TextmaxxPro.Api
{
    [DataContract(Name = "pendingPushNotificationsResponse", Namespace = "https://api.payments.example/sms/")]
    public class PendingPushNotificationsResponse
    {
        [XmlElement(ElementName = "notifications")]
        [DataMember(Name = "notifications")]
        public List<PushNotification> pushNotifications;
        [XmlElement(ElementName = "error")]
        [DataMember(Name = "error")]
        public string error = string.Empty;
    }
}
