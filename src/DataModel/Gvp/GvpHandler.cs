using System;
using System.Collections.Generic;
using System.IO;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.DataModel.Gvp
{
    public class GvpHandler
    {
        private const string Issue = "Read the simulator's voice pack: GvpHandler, GvpVoiceNameCollection, WaveFile, and the RIFF view through MemoryMappedFile";

        public GvpHandler(string gvpFilePath, GvpContentIdentifier gvpContentIdentifier) { throw new NotImplementedException(Issue); }

        public GvpContentIdentifier GvpContentIdentifier { get; private set; }
        public string FileName { get; set; }
        internal GvpIdentifierCollection Identifiers { get; private set; }
        public IEnumerable<string> Voices { get; private set; }
        public Stream OpenRiffFile(uint soundOffset) { throw new NotImplementedException(Issue); }
        public static string ReadZeroTerminatedString(BinaryReader reader) { throw new NotImplementedException(Issue); }
        public static bool IsModifiedGvpFile(string path, bool todo) { throw new NotImplementedException(Issue); }
    }
}
