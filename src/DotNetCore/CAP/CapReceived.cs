/*
 * Declares the received-message table with the same BaseMessage columns and the same two indexes
 * as the published table. It also adds a Group column that records which consumer group each
 * message belongs to.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendanix.Model;
using SqlSugar;

namespace DotNetCore.CAP;

[Serializable]
[SugarTable(TableDescription = "接收消息表", TableName = nameof(CapReceived))]
[Table(nameof(CapReceived), Schema = EFOptions.DefaultSchema)]
[Rendanix.Model.SysTable]
[SugarIndex("IX_{table}_Version_ExpiresAt_StatusName", nameof(Version), OrderByType.Asc,
    nameof(ExpiresAt), OrderByType.Asc, nameof(StatusName), OrderByType.Asc, false)]
[SugarIndex("IX_{table}_ExpiresAt_StatusName", nameof(ExpiresAt), OrderByType.Asc, nameof(StatusName),
    OrderByType.Asc, false)]
public class CapReceived : BaseMessage
{
    /// <summary>
    /// Capped at 256 characters, with an empty-string database default when no group is stored.
    /// </summary>
    [SugarColumn(Length = 256, DefaultValue = "", ColumnDescription = "所属消费组")]
    [Display(Name = "所属消费组")]
    [DisplayName("所属消费组")]
    public virtual string? Group { get; set; }
}
