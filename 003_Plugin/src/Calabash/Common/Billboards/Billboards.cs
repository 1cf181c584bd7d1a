namespace Calabash.Common.Billboards
{
}
