namespace Model
{
    /// <summary>
    /// Kind of party list an attribute belongs to (AttributeInformationen.PartListType).
    /// </summary>
    public enum PartListType
    {
    }
}
