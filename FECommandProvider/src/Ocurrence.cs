/*
 * Holds one appointment's start time and subject, copied out of Outlook items.
 */
using System;
using System.Windows.Forms;

using Microsoft.Win32;

namespace FECommandProvider {
    public class Ocurrence {
        public DateTime Start;
        public string Subject;
    }
}
