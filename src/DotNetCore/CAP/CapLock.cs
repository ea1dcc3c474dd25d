/*
 * Defines the lock table row: a primary-key lock name up to 128 characters, the instance holding
 * it and when it last locked. SqlSugarStorageInitializer seeds the retry lock rows into this
 * table.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendanix.Model;
using SqlSugar;

namespace DotNetCore.CAP;

[Serializable]
[SugarTable(TableDescription = "锁表", TableName = nameof(CapLock))]
[Table(nameof(CapLock))]
[Rendanix.Model.SysTable]
public class CapLock : IDataEntity
{
    [SugarColumn(ColumnDescription = "锁键名", Length = 128, IsPrimaryKey = true)]
    [Display(Name = "锁键名")]
    [DisplayName("锁键名")]
    public virtual string? Key { get; set; }

    [SugarColumn(Length = 256, DefaultValue = "", ColumnDescription = "对象实例")]
    [Display(Name = "对象实例")]
    [DisplayName("对象实例")]
    public virtual string? Instance { get; set; }

    /// <summary>
    /// Defaults to local time when an object is built, but the initializer sets seeded rows to
    /// SqlDateTime.MinValue instead.
    /// </summary>
    [SugarColumn(ColumnDescription = "最新锁定时间")]
    [Display(Name = "最新锁定时间")]
    [DisplayName("最新锁定时间")]
    public virtual DateTime LastLockTime { get; set; } = DateTime.Now;
}
