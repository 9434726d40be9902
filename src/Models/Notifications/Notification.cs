/*
 * A Notification is built either from a push payload dictionary, which supplies Title, Body and
 * TimeSent keys, or by JSON deserialization. The Received setter turns DateTimeOffset.MinValue
 * into the current local time, and the dictionary constructor uses this to stamp the arrival time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MireVel.Models.Notifications;

public class Notification
{
    private DateTimeOffset _received;

    private class KnownNotificationKeys
    {
        public const string Title = "Title";
        public const string Body = "Body";
        public const string TimeSent = "TimeSent";
    }

    public Notification()
    {
        
    }

    public Notification(IDictionary<string, string> data)
    {
        // With null data every property keeps its default, including Received, which stays
        // MinValue because its setter never runs.
        if (data is null)
            return;

        data.TryGetValue(KnownNotificationKeys.Title, out var title);
        Title = title;

        data.TryGetValue(KnownNotificationKeys.Body, out var body);
        Body = body;

        data.TryGetValue(KnownNotificationKeys.TimeSent, out var timestamp);
        // An absent or unparsable TimeSent leaves Sent at its default, MinValue.
        if (DateTimeOffset.TryParse(timestamp, out var time))
        {
            Sent = time;
        }
        Received = DateTimeOffset.MinValue; //received time will be defaulted to now
    }

    [property: JsonProperty(KnownNotificationKeys.Title)]
    public string Title { get; private set; }

    [property: JsonProperty(KnownNotificationKeys.Body)]
    public string Body { get; private set; }

    [property: JsonProperty(nameof(Sent))]
    public DateTimeOffset Sent { get; private set; }

    [property: JsonProperty(nameof(Received))]
    public DateTimeOffset Received
    {
        get => _received;
        set
        {
            _received = value == DateTimeOffset.MinValue ? System.DateTimeOffset.Now : value;
        }
    }
}
