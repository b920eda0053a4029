namespace PRG007_V3
{
}
