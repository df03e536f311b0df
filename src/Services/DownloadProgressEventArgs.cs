/*
 * Carries one download progress update for a named software item: percentage, byte counts,
 * preformatted speed and remaining-time text, status, message and a cancellation flag, all as
 * plain settable properties for event handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using SoftwareManager;
using SoftwareManager.Utils;
using SoftwareManager.Models;

namespace SoftwareManager.Services
{
    public class DownloadProgressEventArgs : EventArgs
    {
        public string SoftwareName { get; set; }
        public int Progress { get; set; }
        public long ReceivedBytes { get; set; }
        public long TotalBytes { get; set; }
        public string SpeedText { get; set; }
        public string EtaText { get; set; }
        public SoftwareStatus Status { get; set; }
        public string Message { get; set; }
        public bool IsCancelled { get; set; }
    }
}
