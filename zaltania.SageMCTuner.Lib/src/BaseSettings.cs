/*
 * Loads and saves settings for classes derived from BaseSettings. It reflects over public
 * properties marked with SaveInRegistry and reads or writes them as values under a key in
 * HKEY_LOCAL_MACHINE, using each attribute's default when the key or value is absent. The
 * constructors call Load. Save writes back only the properties declared on the runtime type, and
 * GetKey picks the registry path from the process bitness and an optional child key name. Static
 * helpers create folders and set Everyone access rules, read and write objects as XML or binary
 * files, and encrypt strings with Triple DES under a key taken from the assembly's public key
 * token.
 */
using System;

namespace zaltania.SageMCTuner.Lib {
/// <summary>
/// Levels are combined with bitwise OR, as in the LogLevel default of Error | Important, which is
/// 3; Info shares the value 2 with Important, so the two cannot be told apart.
/// </summary>
public enum FileLoggerLevel
{
  None = 0,
  Error = 1,
  Important = 2,
  Info = Important,
  Verbose = 4,
}
public class BaseSettings
{
  /// <summary>
  /// Child key name that GetKey appends below the root key; when empty, the child and parent paths
  /// are the same root key.
  /// </summary>
  protected string keyName = string.Empty;
  protected const string REG_KEY = "SOFTWARE\\zaltania\\SageMCTuner";
  /// <summary>
  /// Explicit 32-bit registry view path for 64-bit processes, so they reach the same entries that a
  /// 32-bit process sees under REG_KEY through Windows registry redirection.
  /// </summary>
  protected const string REG_KEY_X64 = "SOFTWARE\\Wow6432Node\\zaltania\\SageMCTuner";
  private bool _preroll;
  private bool _addDsound;
  /// <summary>
  /// Shared data folder under CommonApplicationData. If it does not exist yet, the first read
  /// creates it through CreateDirectory, so callers can rely on it existing.
  /// </summary>
  public static string DataPath
  {
    get
    {
      string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SageMCTuner");
      if (!System.IO.Directory.Exists(path))
        CreateDirectory(path);
      return path;
    }
  }
  /// <summary>
  /// Folder of the assembly that contains this code, which need not be the folder of the program
  /// that started the process.
  /// </summary>
  public static string BinPath => System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
  /// <summary>
  /// Reads RecordPath from the Media Center recording key in HKLM. Returns an empty string when the
  /// key is missing and the empty default when the value is missing, and closes the key either way.
  /// </summary>
  public static string RecordedTvPath
  {
    get
    {
      Microsoft.Win32.RegistryKey registryKey = null;
      try
      {
        registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Media Center\\Service\\Recording");
        return registryKey != null ? (string) registryKey.GetValue("RecordPath", "") : string.Empty;
      }
      finally
      {
        registryKey?.Close();
      }
    }
  }

  /// <summary>
  /// Load parses the stored text back with Enum.Parse, so a stored value whose text is 3 gives
  /// Error | Important.
  /// </summary>
  [SaveInRegistry(false, FileLoggerLevel.Error | FileLoggerLevel.Important)]
  public FileLoggerLevel LogLevel { get; set; } = FileLoggerLevel.Error | FileLoggerLevel.Important;

  [SaveInRegistry(false, "")]
  public string ReplacePath { get; set; } = string.Empty;

  [SaveInRegistry(true, 720)]
  public int RecordMin { get; set; } = 720;

  [SaveInRegistry(true, "{7A10E1E1-F430-11D2-8E75-00104B93CF06}")]
  public string MuxerGuid { get; set; } = string.Empty;

  [SaveInRegistry(true, "{F37FEBBC-49B1-4402-9559-537C15FB2674}")]
  public string WriterGuid { get; set; } = string.Empty;

  [SaveInRegistry(true, "6969")]
  public string Ports { get; set; } = "6969";

  /// <summary>
  /// Save writes booleans as 0 or 1, and Load turns them back through Convert.ChangeType, where any
  /// nonzero number gives true.
  /// </summary>
  [SaveInRegistry(true, true)]
  public bool DeleteFile { get; set; } = true;

  [SaveInRegistry(true, false)]
  public bool PublishGraph { get; set; } = true;

  [SaveInRegistry(true, 30)]
  public int MaxWait { get; set; } = 30;

  [SaveInRegistry(true, false)]
  public bool Preroll
  {
    get => this._preroll;
    set => this._preroll = value;
  }

  [SaveInRegistry(true, false)]
  public bool AddDsound
  {
    get => this._addDsound;
    set => this._addDsound = value;
  }

  [SaveInRegistry(true, 5)]
  public int Handicap { get; set; } = 10;

  /// <summary>
  /// Does nothing if the folder exists. Otherwise it creates the folder with two allow rules for
  /// the world SID: ReadAndExecute on the folder itself, and an inherit-only ReadAndExecute rule
  /// that passes to subfolders and files but not to the folder.
  /// </summary>
  public static void CreateDirectory(string DirectoryPath)
  {
    if (System.IO.Directory.Exists(DirectoryPath))
      return;
    System.Security.AccessControl.DirectorySecurity securityObject = new System.Security.AccessControl.DirectorySecurity();
    System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
    securityObject.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.InheritanceFlags.None, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
    securityObject.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow));
    System.IO.Directory.CreateDirectory(DirectoryPath, securityObject);
  }

  /// <summary>
  /// Translates a well-known SID into the account name the current system uses for it; Translate
  /// throws when the SID cannot be mapped.
  /// </summary>
  public static string GetNTAccountName(System.Security.Principal.WellKnownSidType knownSid) => ((System.Security.Principal.NTAccount) new System.Security.Principal.SecurityIdentifier(knownSid, null).Translate(typeof (System.Security.Principal.NTAccount))).Value;

  /// <summary>
  /// Adds an allow rule giving the world SID full control of the file, keeping its existing rules,
  /// then writes the changed ACL back; the file must already exist.
  /// </summary>
  public static void SetEveryonePermission(string pathToFile)
  {
    System.Security.AccessControl.FileSecurity accessControl = System.IO.File.GetAccessControl(pathToFile);
    accessControl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
    System.IO.File.SetAccessControl(pathToFile, accessControl);
  }

  /// <summary>
  /// ToArray copies the whole buffer whatever the position, so the result is the full stream
  /// decoded as UTF-8; a leading byte order mark stays in the string as a character.
  /// </summary>
  public static string GetStringFromStream(System.IO.MemoryStream memoryStreamObject)
  {
    memoryStreamObject.Position = 0L;
    byte[] bytes = memoryStreamObject.ToArray();
    return System.Text.Encoding.UTF8.GetString(bytes);
  }

  /// <summary>
  /// Returns null when the file is missing instead of throwing. DTDs are prohibited and no resolver
  /// is set, so no external entities are fetched. Any failure while opening or reading is rethrown
  /// as Exception with the cause as its inner exception.
  /// </summary>
  public static object DeserializeXml(string FilePath, Type objType)
  {
    if (!System.IO.File.Exists(FilePath))
      return null;
    System.IO.FileStream stream = null;
    try
    {
      stream = new System.IO.FileStream(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
      System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(objType);
      return xmlSerializer.Deserialize(System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings() { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }));
    }
    catch (Exception ex)
    {
      throw new Exception("Error loading file.", ex);
    }
    finally
    {
      stream?.Close();
    }
  }

  /// <summary>
  /// Same contract as DeserializeXml but for BinaryFormatter data such as Serialize writes; the
  /// caller casts the result.
  /// </summary>
  public static object Deserialize(string FilePath)
  {
    if (!System.IO.File.Exists(FilePath))
      return null;
    System.IO.FileStream stream = null;
    try
    {
      stream = new System.IO.FileStream(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
      System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
      return binaryFormatter.Deserialize(stream);
    }
    catch (Exception ex)
    {
      throw new Exception("Error loading file.", ex);
    }
    finally
    {
      stream?.Close();
    }
  }

  /// <summary>
  /// Runs CheckWriteAccess before writing.
  /// </summary>
  public static void SerializeXml(string FilePath, object objToSerialize) => BaseSettings.SerializeXml(FilePath, objToSerialize, true);

  /// <summary>
  /// FileMode.Create truncates an existing file first, so a failure during writing can leave it
  /// empty or partly written. SecurityException is caught before Exception because it derives from
  /// it; it keeps its type so callers can tell access problems from other errors.
  /// </summary>
  public static void SerializeXml(string FilePath, object objToSerialize, bool CheckAccess)
  {
    System.IO.FileStream stream = null;
    try
    {
      if (CheckAccess)
        BaseSettings.CheckWriteAccess(FilePath);
      stream = new System.IO.FileStream(FilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
      System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(objToSerialize.GetType());
      xmlSerializer.Serialize(stream, objToSerialize);
    }
    catch (System.Security.SecurityException ex)
    {
      throw new System.Security.SecurityException("Write Access Denied", ex);
    }
    catch (Exception ex)
    {
      throw new Exception("Error in Serialize.", ex);
    }
    finally
    {
      stream?.Close();
    }
  }

  /// <summary>
  /// Binary counterpart of SerializeXml: it runs CheckWriteAccess every time and wraps errors the
  /// same way.
  /// </summary>
  public static void Serialize(string FilePath, object objToSerialize)
  {
    System.IO.FileStream stream = null;
    try
    {
      BaseSettings.CheckWriteAccess(FilePath);
      stream = new System.IO.FileStream(FilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
      System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
      binaryFormatter.Serialize(stream, objToSerialize);
    }
    catch (System.Security.SecurityException ex )
    {
      throw new System.Security.SecurityException("Write Access Denied", ex );
    }
    catch (Exception ex)
    {
      throw new Exception("Error in Serialize.", ex);
    }
    finally
    {
      stream?.Close();
    }
  }

  /// <summary>
  /// For a file that does not exist yet the demand is made on its folder instead, e.g.
  /// C:\Data\new.xml checks C:\Data. Demand throws SecurityException when write permission is not
  /// granted, and the Serialize methods rethrow that.
  /// </summary>
  public static void CheckWriteAccess(string FilePath)
  {
    if (!System.IO.File.Exists(FilePath))
      FilePath = System.IO.Path.GetDirectoryName(FilePath);
    new System.Security.Permissions.FileIOPermission(System.Security.Permissions.FileIOPermissionAccess.Write, FilePath).Demand();
  }

  public static string DeObfuscate(string obfuscatedText) => BaseSettings.Decrypt(obfuscatedText, BaseSettings.GetKey(), true);

  public static string Obfuscate(string clearText) => BaseSettings.Encrypt(clearText, BaseSettings.GetKey(), true);

  /// <summary>
  /// With useHashing, the key text is reduced to its 16-byte MD5 digest, which is a valid Triple
  /// DES key length for any string. Without it, the UTF-8 bytes of key must be 16 or 24 long or
  /// setting Key throws. PKCS7 pads to 8-byte blocks: 5 bytes of text become 8 bytes, then 12
  /// Base64 characters, and an empty string gives one full padding block.
  /// </summary>
  public static string Encrypt(string toEncrypt, string key, bool useHashing)
  {
    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(toEncrypt);
    byte[] keyArray;
    if (useHashing)
    {
      using (System.Security.Cryptography.MD5CryptoServiceProvider cryptoServiceProvider = new System.Security.Cryptography.MD5CryptoServiceProvider())
      {
        byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
        keyArray = cryptoServiceProvider.ComputeHash(keyBytes);
      }
    }
    else
      keyArray = System.Text.Encoding.UTF8.GetBytes(key);
    using (System.Security.Cryptography.TripleDESCryptoServiceProvider cryptoServiceProvider = new System.Security.Cryptography.TripleDESCryptoServiceProvider())
    {
      cryptoServiceProvider.Key = keyArray;
      cryptoServiceProvider.Mode = System.Security.Cryptography.CipherMode.ECB;
      cryptoServiceProvider.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
      byte[] encrypted = cryptoServiceProvider.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length);
      return Convert.ToBase64String(encrypted, 0, encrypted.Length);
    }
  }

  /// <summary>
  /// Reverses Encrypt and needs the same key and useHashing. Input that is not Base64 throws
  /// FormatException, and a wrong key can throw CryptographicException at the padding check.
  /// </summary>
  public static string Decrypt(string toDecrypt, string key, bool useHashing)
  {
    byte[] buffer = Convert.FromBase64String(toDecrypt);
    byte[] keyArray;
    if (useHashing)
    {
      using (System.Security.Cryptography.MD5CryptoServiceProvider cryptoServiceProvider = new System.Security.Cryptography.MD5CryptoServiceProvider())
      {
        byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
        keyArray = cryptoServiceProvider.ComputeHash(keyBytes);
      }
    }
    else
      keyArray = System.Text.Encoding.UTF8.GetBytes(key);
    using (System.Security.Cryptography.TripleDESCryptoServiceProvider cryptoServiceProvider = new System.Security.Cryptography.TripleDESCryptoServiceProvider())
    {
      cryptoServiceProvider.Key = keyArray;
      cryptoServiceProvider.Mode = System.Security.Cryptography.CipherMode.ECB;
      cryptoServiceProvider.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
      return System.Text.Encoding.UTF8.GetString(cryptoServiceProvider.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length));
    }
  }

  /// <summary>
  /// Takes the word characters after PublicKeyToken= at the end of the assembly's full name. An
  /// unsigned assembly ends in PublicKeyToken=null, which gives the text null, so the fallback
  /// applies only when the name has no such ending.
  /// </summary>
  private static string GetKey()
  {
    System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(System.Reflection.Assembly.GetExecutingAssembly().FullName, "(?<=PublicKeyToken=)(\\w+)\\z", System.Text.RegularExpressions.RegexOptions.Compiled);
    return match.Success ? match.Value : "EasterEgg";
  }

  /// <summary>
  /// Sets keyName before Load because Load finds the child key from it. Field initializers of both
  /// classes have run by this point, but a derived constructor body runs after Load and overwrites
  /// anything it assigns.
  /// </summary>
  public BaseSettings(string ChildKey)
  {
    this.keyName = ChildKey;
    this.Load();
  }

  /// <summary>
  /// With no child key, both declared and inherited properties are read from the root key.
  /// </summary>
  public BaseSettings()
  {
    this.Load();
  }

  /// <summary>
  /// Reads each property marked with SaveInRegistry from the registry, taking the attribute default
  /// when the key or value is missing. It then shapes the raw value to the property type before
  /// setting it, and only the first attribute found counts. Both keys are closed even if a
  /// conversion throws.
  /// </summary>
  public void Load()
  {
    Type type = this.GetType();
    Microsoft.Win32.RegistryKey parentKey = null;
    Microsoft.Win32.RegistryKey childKey = null;
    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
    try
    {
      parentKey = this.GetKey(false, true);
      childKey = this.GetKey(false, false);
      foreach (System.Reflection.PropertyInfo property in type.GetProperties())
      {
        SaveInRegistry[] customAttributes = (SaveInRegistry[]) property.GetCustomAttributes(typeof (SaveInRegistry), true);
        if (customAttributes.Length > 0)
        {
          SaveInRegistry saveInRegistry = customAttributes[0];
          object obj = null;
          stringBuilder.AppendFormat("Name: {0}", property.Name);
          // Comparing with the runtime type rather than BaseSettings sends a derived class's own
          // properties to its child key and everything it inherits to the root key.
          if (property.DeclaringType == this.GetType())
          {
            stringBuilder.Append("Declaring Type ");
            obj = childKey != null ? childKey.GetValue(property.Name, saveInRegistry.DefaultValue) : saveInRegistry.DefaultValue;
          }
          else
          {
            stringBuilder.Append("Parent Type ");
            obj = parentKey != null ? parentKey.GetValue(property.Name, saveInRegistry.DefaultValue) : saveInRegistry.DefaultValue;
          }
          stringBuilder.AppendFormat("pVal: {0} ", obj);
          // Enum.Parse accepts a name or a number as text, ignoring case, so both verbose and 4
          // give Verbose.
          if (property.PropertyType.BaseType == typeof (System.Enum))
          {
            stringBuilder.AppendFormat("Enum Start: {0} ", obj);
            obj = Enum.Parse(property.PropertyType, obj.ToString(), true);
            stringBuilder.AppendFormat("Enum End: {0} ", obj);
          }
          else if (property.PropertyType.BaseType == typeof (Array))
          {
            stringBuilder.AppendFormat("Array Start: {0} ", obj);
            // A multi-string value already arrives as string[] and a binary value as byte[]; only
            // a single string or byte needs wrapping in a one-element array.
            if (obj != null)
            {
              if (obj.GetType() == typeof (string))
                obj = new string[1]
                {
                  Convert.ToString(obj)
                };
              else if (obj.GetType() == typeof (byte))
                obj = new byte[1]
                {
                  Convert.ToByte(obj)
                };
            }
            stringBuilder.AppendFormat("Array End: {0} ", obj);
          }
          else
          {
            stringBuilder.AppendFormat("Else Start: {0} ", obj);
            // Registry DWORDs arrive as int, so 720 stays 720 for an int property and 1 becomes
            // true for a bool; string values are parsed into the property type.
            obj = Convert.ChangeType(obj, property.PropertyType);
            stringBuilder.AppendFormat("Else End: {0} ", obj);
          }
          stringBuilder.AppendFormat("Set Start: {0} ", obj);
          if (obj != null)
            property.SetValue(this, obj, null);
          stringBuilder.AppendFormat("Set End: {0} ", obj);
          stringBuilder = new System.Text.StringBuilder();
        }
      }
    }
    finally
    {
      childKey?.Close();
      parentKey?.Close();
    }
  }

  /// <summary>
  /// Writes only properties declared on the runtime type into the child key, creating the key if
  /// needed, and leaves inherited settings alone. A value is written when it differs from the
  /// attribute default or AlwaysSave is set; otherwise any stored value is deleted, so Load falls
  /// back to the default. Arrays count as default only when lengths match and every element has the
  /// same ToString text.
  /// </summary>
  public void Save()
  {
    Type type = this.GetType();
    Microsoft.Win32.RegistryKey key = null;
    try
    {
      key = this.GetKey(true, false);
      foreach (System.Reflection.PropertyInfo property in type.GetProperties())
      {
        if (property.DeclaringType == type)
        {
          SaveInRegistry[] customAttributes = (SaveInRegistry[]) property.GetCustomAttributes(typeof (SaveInRegistry), true);
          if (customAttributes.Length > 0)
          {
            object obj = property.GetValue(this, null);
            SaveInRegistry saveInRegistry = customAttributes[0];
            bool isDefault = true;
            if (obj.GetType().BaseType == typeof (Array))
            {
              Array array = (Array) obj;
              Array defaultValue = (Array) saveInRegistry.DefaultValue;
              if (defaultValue == null || array.Length != defaultValue.Length)
              {
                isDefault = false;
              }
              else
              {
                for (int index = 0; index < array.Length; ++index)
                {
                  if (array.GetValue(index).ToString() != defaultValue.GetValue(index).ToString())
                    isDefault = false;
                }
              }
            }
            else
              isDefault = saveInRegistry.DefaultValue == obj;
            if (!isDefault || saveInRegistry.AlwaysSave)
            {
              // Bools are stored as 0 or 1 so they become DWORDs; other values go to SetValue,
              // which picks the registry value kind from the object's type.
              if (property.PropertyType == typeof (bool))
                key.SetValue(property.Name, System.Convert.ToInt32((bool)obj));
              else
                key.SetValue(property.Name, obj);
            }
            else if (key.GetValue(property.Name) != null)
              key.DeleteValue(property.Name);
          }
        }
      }
    }
    finally
    {
      key?.Close();
    }
  }

  /// <summary>
  /// A 4-byte IntPtr means a 32-bit process, which Windows redirects to Wow6432Node, so both
  /// branches reach the same 32-bit view path. A parent request or an empty keyName gives the root;
  /// otherwise keyName Tuner gives the root path followed by \Tuner. When reading, a missing key
  /// returns null and callers use defaults; when writing, the key is created.
  /// </summary>
  private Microsoft.Win32.RegistryKey GetKey(bool ForWriting, bool GetParent)
  {
    string subkey = string.Empty;
    if (System.Runtime.InteropServices.Marshal.SizeOf(IntPtr.Zero) == 4)
    {
      subkey = GetParent || this.keyName == string.Empty ? REG_KEY : string.Format("{0}\\{1}", REG_KEY, this.keyName);
    }
    else
    {
      subkey = GetParent || this.keyName == string.Empty ? REG_KEY_X64 : string.Format("{0}\\{1}", REG_KEY_X64, this.keyName);
    }
    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey, ForWriting);
    if (key == null && ForWriting)
      key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subkey);
    return key;
  }

  /// <summary>
  /// Lists only properties declared on the runtime type, one Name = value pair per line, so
  /// inherited settings are shown only for a plain BaseSettings.
  /// </summary>
  public override string ToString()
  {
    Type type = this.GetType();
    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
    foreach (System.Reflection.PropertyInfo property in type.GetProperties())
    {
      if (property.DeclaringType == type)
      {
        object obj = property.GetValue(this, null);
        stringBuilder.AppendFormat("{0} = {1}{2}", property.Name, obj, Environment.NewLine);
      }
    }
    return stringBuilder.ToString();
  }
}
}
