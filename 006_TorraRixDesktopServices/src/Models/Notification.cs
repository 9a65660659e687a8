/*
 * Pairs a NotificationType with an untyped Data payload; both must be set when the struct is
 * created.
 */
using TorraRix.Desktop.Services.Core;
using System;

namespace TorraRix.Desktop.Services.Models
{
    public struct Notification
    {
        public required NotificationType Type { get; init; }
        public required object Data { get; init; }

    }
}
