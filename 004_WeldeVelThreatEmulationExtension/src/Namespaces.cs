// Namespaces that the files import and that hold no type of their own.
namespace EPNetUtils.Helper.Misc { }
