/*
 * Lets a type expose its Datastack objects as one enumerable sequence.
 */
using System.Collections.Generic;

namespace FileReaderNET.RALNEVAN.Collections
{
    public interface IDatastackCollection
    {
        public IEnumerable<Datastack> Datastacks { get; }
    }
}
