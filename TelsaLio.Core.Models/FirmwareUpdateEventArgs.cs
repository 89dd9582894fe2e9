/*
 * Holds a status string and a float progress as public fields.
 */
using System;

namespace TelsaLio.Core.Models
{
    public class FirmwareUpdateEventArgs
    {
        public string Status;
        public float Progress;
    }
}
