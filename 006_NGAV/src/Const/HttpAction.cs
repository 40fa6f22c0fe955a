/*
 * HTTP actions numbered 7 to 16. No member is 0, so default(HttpAction) matches no named member.
 */
namespace NGAV.Const
{
    public enum HttpAction
    {
        Get = 7,
        Head = 8,
        Post = 9,
        Put = 10,
        Delete = 11,
        Connect = 12,
        Options = 13,
        Trace = 14,
        Intranparent = 15,
        Unknown = 16
    }
}
