/*
 * Declares the published-message table on top of BaseMessage's columns. It adds two non-unique
 * ascending indexes, one on Version, ExpiresAt and StatusName and one on ExpiresAt and StatusName
 * alone.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Rendanix.Model;
using SqlSugar;

namespace DotNetCore.CAP;

[Serializable]
[SugarTable(TableDescription = "发布消息表", TableName = nameof(CapPublished))]
[Table(nameof(CapPublished), Schema = EFOptions.DefaultSchema)]
[Rendanix.Model.SysTable]
[SugarIndex("IX_{table}_Version_ExpiresAt_StatusName", nameof(Version), OrderByType.Asc,
    nameof(ExpiresAt), OrderByType.Asc, nameof(StatusName), OrderByType.Asc, false)]
[SugarIndex("IX_{table}_ExpiresAt_StatusName", nameof(ExpiresAt), OrderByType.Asc, nameof(StatusName),
    OrderByType.Asc, false)]
public class CapPublished : BaseMessage
{
}
