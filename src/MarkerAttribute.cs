[MarkerAttribute]
internal sealed class MarkerAttribute : Attribute
{
    public MarkerAttribute()
    {
    }
}
