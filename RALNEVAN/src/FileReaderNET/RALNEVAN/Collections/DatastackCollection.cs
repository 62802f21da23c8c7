/*
 * Holds a list built from the given sequence at construction and exposes it through the Datastacks
 * enumerable.
 */
using System.Collections.Generic;

namespace FileReaderNET.RALNEVAN.Collections
{
    public class DatastackCollection : IDatastackCollection
    {
        private List<Datastack> _datastacks;

        public DatastackCollection(IEnumerable<Datastack> datastacks)
        {
            _datastacks = new List<Datastack>(datastacks);
        }

        public IEnumerable<Datastack> Datastacks => _datastacks;
    }
}
