/*
 * Defines the event source that a backup and restore process reports its progress and failures to,
 * under the provider name TALDAREN-Stress. Each public method is one event. Its Event attribute
 * fixes the id, level and keyword, and its body passes the same id and its arguments, in order, to
 * WriteEvent. Backup events use ids 1 to 13 and 99 with the Backup keyword, and restore events use
 * 100 to 116 and 199 with the Restore keyword. The static Instance is the object to log through,
 * and the task id comes first in every payload, so one run can be filtered by it.
 */
using Diagnostics.Generator.Core.Annotations;
using System.Diagnostics.Tracing;

namespace TALDAREN.Data.Stressing;


[EventSourceGenerate(GenerateSingleton = true)]
[EventSource(Name = "TALDAREN-Stress")]
partial class StressEventSource : EventSource
{
   /// <summary>
   /// The singleton that Diagnostics.Generator would add for GenerateSingleton.
   /// </summary>
   public static readonly StressEventSource Instance = new StressEventSource();

   /// <summary>
   /// task id, target path
   /// </summary>
   [Event(1, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void BeginBackup(string id, string targetPath)
   {
      // The id given to WriteEvent must equal the id in the Event attribute, and the arguments
      // must keep the method's parameter order. Listeners decode the payload by the parameter
      // names and types the manifest takes from this method.
      WriteEvent(1, id, targetPath);
   }

   /// <summary>
   /// task id, target path, project name, project version, project id
   /// </summary>
   [Event(2, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void BackupProjectInfo(string id, string targetPath, string projectName, string projectVersion, string projectId)
   {
      // Five strings are more than the string-only WriteEvent overloads accept, so this call goes
      // through the params object[] overload, which builds an array on each call.
      WriteEvent(2, id, targetPath, projectName, projectVersion, projectId);
   }

   /// <summary>
   /// task id, target path, source path, dest path
   /// </summary>
   [Event(3, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void SqliteCoping(string id, string targetPath, string sourcePath, string destPath)
   {
      WriteEvent(3, id, targetPath, sourcePath, destPath);
   }

   /// <summary>
   /// task id, target path, source path, dest path
   /// </summary>
   [Event(4, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void SqliteCopyed(string id, string targetPath, string sourcePath, string destPath)
   {
      WriteEvent(4, id, targetPath, sourcePath, destPath);
   }

   /// <summary>
   /// task id, target path, source path, dest path, exception
   /// </summary>
   [Event(5, Level = EventLevel.Error, Keywords = Keywords.Backup)]
   public void SqliteCopyError(string id, string targetPath, string sourcePath, string destPath, string exception)
   {
      // The exception arrives as a string, so the caller chooses how much of it is written. This
      // is one of the Error level events in the backup range.
      WriteEvent(5, id, targetPath, sourcePath, destPath, exception);
   }


   /// <summary>
   /// task id, target path, temp directory
   /// </summary>
   [Event(6, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void CreatedTempDirectory(string id, string targetPath, string dir)
   {
      WriteEvent(6, id, targetPath, dir);
   }

   /// <summary>
   /// task id, target path, database name, exception
   /// </summary>
   [Event(7, Level = EventLevel.Error, Keywords = Keywords.Backup)]
   public void OpenConnectionFail(string id, string targetPath, string databaseName, string exception)
   {
      WriteEvent(7, id, targetPath, databaseName, exception);
   }

   /// <summary>
   /// task id, target path, database name, tables
   /// </summary>
   [Event(8, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void FoundTables(string id, string targetPath, string databaseName, string tables)
   {
      WriteEvent(8, id, targetPath, databaseName, tables);
   }

   /// <summary>
   /// The second payload field here is dbDir, where most other backup events carry targetPath, so
   /// consumers reading by position get a different meaning in that slot.
   /// </summary>
   [Event(9, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void WritingDrop(string id, string dbDir, string databaseName, string table)
   {
      // Events 9 and 10, like 11 and 12, form start and finish pairs for one table. In a trace, a
      // start with no matching finish points at the table that was being written last.
      WriteEvent(9, id, dbDir, databaseName, table);
   }

   [Event(10, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void WritedDrop(string id, string dbDir, string databaseName, string table)
   {
      WriteEvent(10, id, dbDir, databaseName, table);
   }

   [Event(11, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void WritingBackup(string id, string dbDir, string databaseName, string table)
   {
      WriteEvent(11, id, dbDir, databaseName, table);
   }

   [Event(12, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void WritedBackup(string id, string dbDir, string databaseName, string table)
   {
      WriteEvent(12, id, dbDir, databaseName, table);
   }

   /// <summary>
   /// task id, target path, engine code
   /// </summary>
   [Event(13, Level = EventLevel.Informational, Keywords = Keywords.Backup)]
   public void EndBackup(string id, string targetPath, string engineCode)
   {
      // EndBackup closes the span opened by BeginBackup (id 1), and the two are matched by the
      // same task id.
      WriteEvent(13, id, targetPath, engineCode);
   }

   /// <summary>
   /// The last backup id is 99 and the restore ids start at 100, so the hundreds digit tells the
   /// two operations apart.
   /// </summary>
   [Event(99, Level = EventLevel.Error, Keywords = Keywords.Backup)]
   public void BackupError(string id, string targetPath, string exception)
   {
      WriteEvent(99, id, targetPath, exception);
   }

   #region [restore]

   /// <summary>
   /// task id, source path
   /// </summary>
   [Event(100, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void BeginRestore(string id, string sourcePath)
   {
      // BeginRestore opens a restore span that RestoreError (199) or the later restore events
      // follow under the same task id.
      WriteEvent(100, id, sourcePath);
   }


   /// <summary>
   /// task id, source path, project id, version
   /// </summary>
   [Event(101, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void RestoreFoundVersion(string id, string sourcePath, string projectId, string version)
   {
      // Four strings here also exceed the typed overloads and go through the object[] overload.
      WriteEvent(101, id, sourcePath, projectId, version);
   }

   /// <summary>
   /// task id, source path, project id, exception
   /// </summary>
   [Event(102, Level = EventLevel.Error, Keywords = Keywords.Restore)]
   public void RestoreFoundVersionError(string id, string sourcePath, string projectId, string exception)
   {
      WriteEvent(102, id, sourcePath, projectId, exception);
   }

   /// <summary>
   /// task id, source path, project id, version
   /// </summary>
   [Event(103, Level = EventLevel.Warning, Keywords = Keywords.Restore)]
   public void RestoreVersionLowThan240(string id, string sourcePath, string projectId, string version)
   {
      // This is logged at Warning level, though the restore throws right after it and stops.
      WriteEvent(103, id, sourcePath, projectId, version);
   }

   /// <summary>
   /// Drop, create and delete steps each have three events: starting, done, and an Error level
   /// event that adds the exception text. For example, 104, 105 and 106 cover the drop.
   /// </summary>
   [Event(104, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void RestoreDropingDatabase(string id, string sourcePath, string projectId, string databaseName)
   {
      WriteEvent(104, id, sourcePath, projectId, databaseName);
   }

   [Event(105, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void RestoreDropedDatabase(string id, string sourcePath, string projectId, string databaseName)
   {
      WriteEvent(105, id, sourcePath, projectId, databaseName);
   }

   [Event(106, Level = EventLevel.Error, Keywords = Keywords.Restore)]
   public void RestoreDropeDatabaseError(string id, string sourcePath, string projectId, string databaseName, string exception)
   {
      WriteEvent(106, id, sourcePath, projectId, databaseName, exception);
   }



   [Event(107, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void RestoreCreatingDatabase(string id, string sourcePath, string projectId, string databaseName)
   {
      WriteEvent(107, id, sourcePath, projectId, databaseName);
   }

   [Event(108, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void RestoreCreatedDatabase(string id, string sourcePath, string projectId, string databaseName)
   {
      WriteEvent(108, id, sourcePath, projectId, databaseName);
   }

   [Event(109, Level = EventLevel.Error, Keywords = Keywords.Restore)]
   public void RestoreCreateDatabaseError(string id, string sourcePath, string projectId, string databaseName, string exception)
   {
      WriteEvent(109, id, sourcePath, projectId, databaseName, exception);
   }

   [Event(110, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void RestoreBeginFetchVersion(string id, string sourcePath, string projectId)
   {
      WriteEvent(110, id, sourcePath, projectId);
   }

   /// <summary>
   /// The bool is not a typed WriteEvent overload argument, so it is boxed into the object[]
   /// payload and shows up as a boolean field named exists.
   /// </summary>
   [Event(111, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void RestoreStructState(string id, string sourcePath, string projectId, string databaseName, bool exists)
   {
      // The argument order must match the signature, with the bool last, or the decoded field
      // types will not line up.
      WriteEvent(111, id, sourcePath, projectId, databaseName, exists);
   }

   [Event(112, Level = EventLevel.Error, Keywords = Keywords.Restore)]
   public void RestoreStructExecuteFail(string id, string sourcePath, string projectId, string exception)
   {
      WriteEvent(112, id, sourcePath, projectId, exception);
   }

   [Event(113, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void RestoreDeletingTable(string id, string sourcePath, string projectId, string databaseName, string tableName)
   {
      WriteEvent(113, id, sourcePath, projectId, databaseName, tableName);
   }

   /// <summary>
   /// affectRows is an int carried as the last field and reports the row count from the delete step
   /// for that table.
   /// </summary>
   [Event(114, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void RestoreDeletedTable(string id, string sourcePath, string projectId, string databaseName, string tableName, int affectRows)
   {
      WriteEvent(114, id, sourcePath, projectId, databaseName, tableName, affectRows);
   }

   [Event(115, Level = EventLevel.Error, Keywords = Keywords.Restore)]
   public void RestoreDeleteTableError(string id, string sourcePath, string projectId, string databaseName, string tableName, string exception)
   {
      WriteEvent(115, id, sourcePath, projectId, databaseName, tableName, exception);
   }

   /// <summary>
   /// RestoreDataState mirrors RestoreStructState (111) in shape, so the same consumer logic can
   /// read both.
   /// </summary>
   [Event(116, Level = EventLevel.Informational, Keywords = Keywords.Restore)]
   public void RestoreDataState(string id, string sourcePath, string projectId, string databaseName, bool exists)
   {
      WriteEvent(116, id, sourcePath, projectId, databaseName, exists);
   }


   /// <summary>
   /// Id 199 closes the restore range as 99 closes the backup range.
   /// </summary>
   [Event(199, Level = EventLevel.Error, Keywords = Keywords.Restore)]
   public void RestoreError(string id, string sourcePath, string exception)
   {
      WriteEvent(199, id, sourcePath, exception);
   }
   #endregion

   /// <summary>
   /// EventSource looks for a nested class named Keywords to name the keyword bits in its manifest.
   /// </summary>
   public static class Keywords
   {
      /// <summary>
      /// Keywords are bit flags, so each value must be a distinct power of two. A listener that
      /// enables mask 1 receives only backup events, while mask 3 receives backup and restore
      /// events.
      /// </summary>
      public const EventKeywords Backup = (EventKeywords)1;
      /// <summary>
      /// A new keyword would take the next free bit, 4, so that it stays separable from these two.
      /// </summary>
      public const EventKeywords Restore = (EventKeywords)2;
   }
}
