/*
 * Kinds of stored internal path: File for paths with an extension, Directory otherwise.
 */
namespace ARActivityDetection.Entities
{
    public enum InternalFileInformationType
    {
        File,
        Directory
    }
}
