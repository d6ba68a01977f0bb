namespace MIROVIA.Core
{
    public interface ITenant
    {
        long TenantId { set; get; }
    }

    public interface IType
    {
        int Type { set; get; }
    }

    public interface ICode
    {
        string Code { set; get; }
    }

    /// <summary>
    /// Code is filled from Name when it is empty.
    /// </summary>
    public interface INameCode : ICode
    {
        string Name { get; }
    }

    /// <summary>
    /// False refuses an edit (IsEdit) or a delete (IsRemove).
    /// </summary>
    public interface IEditRemove
    {
        bool IsEdit { get; }

        bool IsRemove { get; }
    }

    /// <summary>
    /// The record's unique address; former addresses stay in CM_Url.
    /// </summary>
    public interface IUrl
    {
        string Url { set; get; }
    }

    public interface IIP
    {
        string BrowserId { get; }
    }

    /// <summary>
    /// A record that is stored serialised.
    /// </summary>
    public interface ISerialize { }

    /// <summary>
    /// LocaleGroupId groups the language versions of one record.
    /// </summary>
    public interface ILocalization
    {
        long LocaleGroupId { set; get; }
    }
}
