/*
 * Value type that groups a string id, a one-character event type and a date.
 */
using System;

public struct GFEvent
{
    public string id;
    public char eventType;
    public DateTime eventDate;
}
