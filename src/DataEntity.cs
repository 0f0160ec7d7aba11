/*
 * Pairs a table's optional structure and data streams with the file names they are saved under,
 * and provides a list of such entries that disposes them together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TALDAREN.Data.Stressing;

public class DataEntity:IDisposable
{
    
    public const string SingleFileName = "____single____";
    public DataEntity(string name, string databaseName, string tableName, Stream structStream, Stream dataStream)
    {
        this.DatabaseName = databaseName;
        this.TableName = tableName;
        this.Name = name;

        var invalids = Path.GetInvalidFileNameChars();
        // The name becomes part of file names, so any character invalid in a file name is
        // rejected.
        if (name.Any(x => invalids.Contains(x))) throw new ArgumentException("名字不能包含字符" + string.Join(", ", invalids));

        this.StructStream = structStream;
        this.DataStream = dataStream;
    }

    public string Name { get; }

    public string DatabaseName { get; }

    public string TableName { get; }

    public Stream StructStream { get; }

    public Stream DataStream { get; }

    /// <summary>
    /// A stream counts as present only while it is non-null and still readable.
    /// </summary>
    public bool HasStructStream => StructStream != null && StructStream.CanRead;
    public bool HasDataStream => DataStream != null && DataStream.CanRead;
    
    /// <summary>
    /// For the name orders the files are orders.struct.sql and orders.data.sql.
    /// </summary>
    public string StructFileName => $"{Name}.struct.sql";
    public string DataFileName => $"{Name}.data.sql";
    public bool IsSingleFile => Name == SingleFileName;


    public void Dispose()
    {
        StructStream?.Dispose();
        DataStream?.Dispose();
    }
}


public class DataEntityCollection : List<DataEntity>, IDisposable
{
    public DataEntityCollection(bool alreadyWritten = false)
    {
        this.AlreadyWritten = alreadyWritten;
    }

    public bool AlreadyWritten { get; }
    /// <summary>
    /// Disposes every entry's streams but leaves the entries in the list.
    /// </summary>
    public void Dispose()
    {
        foreach (var item in this)
        {
            item.Dispose();
        }
    }
}
