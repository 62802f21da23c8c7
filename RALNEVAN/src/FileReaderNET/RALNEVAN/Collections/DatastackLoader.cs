/*
 * Presents a file's datastacks as a lazily read, cached sequence. The first enumeration reads
 * datastacks on demand from the RALNEVANReader and appends each to a list. Later or overlapping
 * enumerations replay the list, then read on from where the stream stopped. Once a read fails, the
 * collection counts as fully loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrabeLio.RALNEVAN;

namespace FileReaderNET.RALNEVAN.Collections
{
    public class DatastackLoader : IDatastackCollection
    {
        private bool _loaded;
        
        private readonly List<Datastack> _loadedList;
        private readonly RALNEVANReader _reader;

        private readonly int _majorVersion, _minorVersion;
        private readonly uint _saveStackType;

        /// <summary>
        /// Once fully loaded, the list itself is returned.
        /// </summary>
        public IEnumerable<Datastack> Datastacks => _loaded ? _loadedList : ReadDatastacks();

        public DatastackLoader(RALNEVANReader reader, int majorFileVersion, int minorFileVersion, uint saveStackType)
        {
            _reader = reader;
            _loadedList = [];
            _majorVersion = majorFileVersion;
            _minorVersion = minorFileVersion;
            _saveStackType = saveStackType;
        }

        private IEnumerable<Datastack> ReadDatastacks()
        {
            int i = 0;
            while(true)
            {
                // Each enumerator keeps its own index, so items already cached are replayed before
                // any new read.
                if (i < _loadedList.Count)
                {
                    yield return _loadedList[i++];
                    continue;
                }
                if (_loaded)
                    yield break;
                Datastack d;
                try
                {
                    d = _reader.ReadDatastack(_majorVersion, _minorVersion, _saveStackType);
                }
                catch (Exception)
                {
                    // Any exception is taken as the end of data; after that, only the cached
                    // datastacks are returned.
                    _loaded = true;
                    yield break;
                }
                _loadedList.Add(d);
                yield return _loadedList[i++];
            }
        }
    }
}
