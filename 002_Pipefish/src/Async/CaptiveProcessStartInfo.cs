/*
 * Describes the program to launch. Filename is required, while Arguments and WorkingDirectory are
 * optional and go straight into the process start settings.
 */
using System;

namespace Pipefish.Async
{
    public class CaptiveProcessStartInfo
    {
        public CaptiveProcessStartInfo(string filename)
        {
            if (filename == null)
                throw new ArgumentNullException(nameof(filename));

            Filename = filename;
        }

        public string Filename { get; private set; }
        public string Arguments  { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
