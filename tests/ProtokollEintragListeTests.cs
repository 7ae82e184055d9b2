/*
 * Checks that ProtokollEintragListe.Add reports each new entry through CollectionChanged. A
 * handler on a plain object gets the event at once. A handler whose object has a Dispatcher
 * property gets it only after the call queued with that Dispatcher's BeginInvoke is run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Solnetec.LocationManager.Anwendung.Daten;
using Xunit;

namespace Tests
{
    public class ProtokollEintragListeTests
    {
        class Empfaenger
        {
            public readonly List<object> Erhalten = new List<object>();

            public void Geaendert(object sender, NotifyCollectionChangedEventArgs e)
            {
                // The assert runs inside the handler, so any event other than Add makes the test
                // fail from within liste.Add.
                Assert.Equal(NotifyCollectionChangedAction.Add, e.Action);
                foreach (object neu in e.NewItems)
                {
                    Erhalten.Add(neu);
                }
            }
        }

        // Hat wie ein WPF-Fenster eine Eigenschaft Dispatcher, deren BeginInvoke den Aufruf einreiht.
        class FensterEmpfaenger : Empfaenger
        {
            public Warteschlange Dispatcher { get; } = new Warteschlange();
        }

        class Warteschlange
        {
            public readonly List<Action> Aufrufe = new List<Action>();

            /// <summary>
            /// Only stores the call and returns null. Nothing runs until a test invokes the stored
            /// Action, so a test can look at the state both before and after the dispatch.
            /// </summary>
            public object BeginInvoke(Delegate methode, object[] args)
            {
                Aufrufe.Add(() => methode.DynamicInvoke(args));
                return null;
            }
        }

        [Fact]
        public void Add_meldet_den_Eintrag_sofort_ohne_Dispatcher()
        {
            var liste = new ProtokollEintragListe();
            var empfaenger = new Empfaenger();
            liste.CollectionChanged += empfaenger.Geaendert;
            var eintrag = new ProtokollEintrag();
            liste.Add(eintrag);
            Assert.Same(eintrag, Assert.Single(empfaenger.Erhalten));
            Assert.Same(eintrag, Assert.Single(liste));
        }

        [Fact]
        public void Add_meldet_den_Eintrag_ueber_BeginInvoke_des_Dispatchers()
        {
            var liste = new ProtokollEintragListe();
            var empfaenger = new FensterEmpfaenger();
            liste.CollectionChanged += empfaenger.Geaendert;
            var eintrag = new ProtokollEintrag();
            liste.Add(eintrag);
            // Nothing has arrived before the queued call runs, which shows Add did not call the
            // handler directly.
            Assert.Empty(empfaenger.Erhalten);
            // Exactly one call was queued; running it delivers the Add event to the handler.
            Assert.Single(empfaenger.Dispatcher.Aufrufe)();
            Assert.Same(eintrag, Assert.Single(empfaenger.Erhalten));
        }
    }
}
