/*
 * Carries one restore progress message with the id and name of the package that raised it and the
 * time it was raised.
 */
using System;

namespace TALDAREN.Data.Stressing;
public class RestoreStepEventArgs: EventArgs
{
    public RestoreStepEventArgs(string id, string name, string msg, DateTime time)
    {
        Id = id;
        Name = name;
        Msg = msg;
        Time = time;
    }

    public string Id { get; }
    public string Name { get; }
    public string Msg { get; }
    public DateTime Time { get; }
}
