/*
 * Lets certificate collections be handled with LINQ and List methods by copying them into a list.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Dalvino.Valvidex.Local.Core.CertificateStores
{
    static class CertHelper
    {
        /// <summary>
        /// Copies the collection into a new list in enumeration order; an empty collection gives an
        /// empty list.
        /// </summary>
        public static IList<X509Certificate2> ToList(this X509Certificate2Collection collection)
        {
            X509Certificate2Enumerator enumerator = collection.GetEnumerator();
            IList<X509Certificate2> list = new List<X509Certificate2>();
            while (enumerator.MoveNext())
            {
                list.Add(enumerator.Current);
            }

            return list;
        }
    }
}
