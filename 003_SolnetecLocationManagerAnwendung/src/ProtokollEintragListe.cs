/*
 * Holds ProtokollEintrag items and raises CollectionChanged after each Add made through this type.
 * If the last handler's target exposes a Dispatcher, the notification is queued through it;
 * otherwise handlers run directly on the caller's thread.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Permissions;
using System.Xml.Serialization;
using Solnetec.LocationManager.Sicherheit.Base;

namespace Solnetec.LocationManager.Anwendung.Daten
{
    public class ProtokollEintragListe : SichereDatenObjektList<ProtokollEintrag>, INotifyCollectionChanged
    {
        public new event NotifyCollectionChangedEventHandler CollectionChanged;

        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
            {
                // Only the last subscriber's target is checked; if it has a Dispatcher property,
                // the whole handler list is posted through it. A static handler has no target.
                PropertyInfo prop = CollectionChanged.Target?.GetType().GetProperty("Dispatcher");
                if (prop != null)
                {
                    object dispatcher = prop.GetValue(CollectionChanged.Target, null);
                    // BeginInvoke queues the whole multicast delegate with this list as sender and
                    // e as arguments, then returns without waiting, so handlers run later.
                    dispatcher.GetType().GetMethod("BeginInvoke", new Type[] { typeof(Delegate), typeof(object[]) }).Invoke(dispatcher, new object[] { CollectionChanged, new object[] { this, e } });
                    // Returning here keeps handlers from running a second time through the direct
                    // call below.
                    return;
                }
                CollectionChanged(this, e);
            }
        }

        /// <summary>
        /// This hides the base Add rather than overriding it, so calls through a base-typed
        /// reference raise no event.
        /// </summary>
        public new void Add(ProtokollEintrag item)
        {
            base.Add(item);

            // The event is raised only after base.Add returns.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
        }
    }
}
