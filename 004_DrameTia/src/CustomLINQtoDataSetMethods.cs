using System.Collections.Generic;
using System.Data;
using DrameTia.Database.ParseFile.DataAlterations;

#nullable disable
namespace DrameTia
{
  public static class CustomLINQtoDataSetMethods
  {
    public static DataTable ToDataTable<T>(this IEnumerable<T> source)
    {
      // Passes a null table and empty LoadOption, so Shred receives no target table and no load
      // option.
      return new ObjectShredder<T>().Shred(source, (DataTable) null, new LoadOption?());
    }

    /// <summary>
    /// Supplies an existing table and load option for Shred to use.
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
