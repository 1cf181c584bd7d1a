namespace bgm.UI.VIEW
{
}
