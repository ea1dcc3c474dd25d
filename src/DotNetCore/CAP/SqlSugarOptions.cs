/*
 * Names the EFOptions settings that the SqlSugar storage extension configures.
 */
namespace DotNetCore.CAP;

public class SqlSugarOptions : EFOptions
{
}
