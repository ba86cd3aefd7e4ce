/// <summary>
/// These are const values, so each use is fixed at compile time; rebuild after changing them.
/// </summary>
internal class AssemblyVersion
{
  public const string kCopyright = "Copyright 1974 to current year.  Contoso Engineering Corp and its subsidiaries. All rights reserved.";
  public const string kProductName = "Transc";
  public const string kDescription = "PDMS text file transcoding utility";
  public const string kCompanyName = "Contoso Engineering Corp";
  public const string kFileVersion = "12.1.4.0";
  public const string kAssemblyVersion = "12.1.4.0";
}
