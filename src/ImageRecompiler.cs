/*
 * Two plain data holders with public members and no logic: BuildRequest gathers the settings for
 * one run, with defaults only for Step and Jobs, and PortProfile holds a set of string values plus
 * a file list.
 */
using System;

namespace ImageRecompiler {
    internal sealed class BuildRequest {
        public string Input;
        public string Output;
        public string Name;
        public string Sdk;
        public string Tools;
        public string WindowsSdk;
        public string Extractor;
        public string Profile;
        public string Home;
        public string Step = "build";
        /// <summary>
        /// Defaults to half the processor count, capped at 6 and raised to at least 1; for example,
        /// 16 processors give min(8, 6) = 6, and 1 processor gives 0, which becomes 1.
        /// </summary>
        public int Jobs = Math.Max(1, Math.Min(Environment.ProcessorCount / 2, 6));
    }

    internal sealed class PortProfile {
        public string entrySha256 { get; set; }
        public string manifest { get; set; }
        public string assets { get; set; }
        public string target { get; set; }
        public string artifact { get; set; }
        public string[] files { get; set; }
    }
}
