using System;
using System.IO;

namespace Solnetec.LocationManager.Anwendung
{
    /// <summary>
    /// Kontext der Anwendung: ihr Ordner und das Erzeugen ihrer Objekte.
    /// </summary>
    public class Anwendungskontext : IDisposable
    {
        /// <summary>
        /// Der Ordner des Programms; darin liegt der Ordner Dateien.
        /// </summary>
        public string Pfad { get; } = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);

        public T Erzeuge<T>() where T : new()
        {
            return new T();
        }

        public void Dispose()
        {
        }
    }
}
