/*
 * Maps a MirrorList property to one string column for NHibernate: writing joins the list's URLs
 * with newlines, and reading splits the column and passes the URLs to MirrorListPool. Because the
 * type is immutable, the copy, cache and merge members pass the same instance through.
 */
using System;
using System.Data.Common;
using DentalShareUtils;
using NHibernate.Engine;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;

namespace DentalShareDownload;

/// <summary>
/// Stores a MirrorList as its URLs, one per line, and reads it back from the MirrorListPool.
/// </summary>
public class MirrorListType : IUserType
{
  public SqlType[] SqlTypes { get { return new[] { SqlTypeFactory.GetString(4000) }; } }

  public Type ReturnedType { get { return typeof(MirrorList); } }

  public bool IsMutable { get { return false; } }

  /// <summary>
  /// Compares references only, so NHibernate's dirty check sees a change whenever another
  /// MirrorList instance is assigned, even one with the same URLs.
  /// </summary>
  public new bool Equals(object x, object y)
  {
    return ReferenceEquals(x, y);
  }

  public int GetHashCode(object x)
  {
    return x.GetHashCode();
  }

  public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
  {
    int index = rs.GetOrdinal(names[0]);
    if (rs.IsDBNull(index)) { return null; }
    string urls = rs.GetString(index);
    // An empty column gives no URLs, where plain Split would give one empty URL; "a\nb" gives
    // ["a", "b"].
    return MirrorListPool.GetMirrorList(urls.Length == 0 ? new string[0] : urls.Split('\n'));
  }

  public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
  {
    cmd.Parameters[index].Value = value == null ? DBNull.Value : string.Join("\n", ((MirrorList)value).Urls);
  }

  public object DeepCopy(object value) { return value; }

  public object Replace(object original, object target, object owner) { return original; }

  public object Assemble(object cached, object owner) { return cached; }

  public object Disassemble(object value) { return value; }
}
