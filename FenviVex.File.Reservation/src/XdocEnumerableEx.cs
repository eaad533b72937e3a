/*
 * Wraps a sequence of XDoc nodes in a new document whose root element is named rootName, adding
 * the items through AddAll.
 */
using System.Collections.Generic;
using FenviVex.Xml;

namespace FenviVex.File.Reservation {
    public static class XdocEnumerableEx {

        //--- Class Methods ---
        public static XDoc ToDocument<T>(this T collection, string rootName) where T : IEnumerable<XDoc> {
            return new XDoc(rootName).AddAll(collection);
        }
    }
}
