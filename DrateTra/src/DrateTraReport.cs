/*
 * Carries the data of one sync with the server: what the machine sends and what the server
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DrateTra
{
    // What this machine reports to the server.
    internal class Report
    {
        public string Code, Version, HintName;
        public DateTime Until;
        public bool PaidMode;
        public long LastChange, ThemeSeen;
        public string ThemeNow;
    }

    // What comes back when a report lands.
    internal class ServerNews
    {
        /// <summary>
        /// Created with the object and never replaced, so it is never null, unlike Payments, which
        /// stays null unless set.
        /// </summary>
        public readonly List<Adjustment> Changes = new List<Adjustment>();
        public List<Payment> Payments;
        public DateTime? Now;
        public string NewCode;
        public bool? Banned;
        public long ThemeSeq;
        public string ThemeId;
    }

    // One bank transfer the server has matched to this machine.
    internal class Payment
    {
        public string Id;
        public long Amount;
        public DateTime At;
    }

    // One admin change of days; Cancels names the change it undoes, or 0.
    internal class Adjustment
    {
        public long Id;
        public int Days;
        public DateTime At;
        public long Cancels;
    }
}
