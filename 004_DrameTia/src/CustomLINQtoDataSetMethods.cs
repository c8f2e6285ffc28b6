/*
 * Adds ToDataTable extension methods that convert a sequence to a DataTable by handing it to a new
 * ObjectShredder on each call.
 */
using System.Collections.Generic;
using System.Data;
using DrameTia.Database.ParseFile.DataAlterations;

namespace DrameTia
{
  public static class CustomLINQtoDataSetMethods
  {
    public static DataTable ToDataTable<T>(this IEnumerable<T> source)
    {
      // Shred receives no target table and no load option.
      return new ObjectShredder<T>().Shred(source, null, null);
    }

    /// <summary>
    /// Passes the caller's table and load option straight through to Shred.
    /// </summary>
    public static DataTable ToDataTable<T>(
      this IEnumerable<T> source,
      DataTable table,
      LoadOption? options)
    {
      return new ObjectShredder<T>().Shred(source, table, options);
    }
  }
}
