/*
 * Settings load once, on Config's first use, from an XML file beside the executable, overwriting
 * the defaults; a missing file gets the defaults written to it, and both temp directories are then
 * created. Host and port stay at their defaults.
 */
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization;

using System.Runtime.Serialization.Json;

namespace OneDrive
{
    [DataContract]
    class Savedata
    {
        [DataMember]
        public string password;
        [DataMember]
        public string first_tempdir;
        [DataMember]
        public string second_tempdir;
    }

    static class Config
    {
	public static string password_prefix = "test";
	public static string LocalTempDir = @"C:\uploadtemp\";
	public static string LocalTempDirBig = @"D:\uploadtemp\";
	public static string SendToHost = "localhost";
	public static int SentToPort = 1240;

	static Config()
	{
		var configFilename = Application.ExecutablePath;
		// For example C:\app\tool.exe becomes C:\app\tool.xml.
		configFilename = Path.ChangeExtension(configFilename, ".xml");

		DataContractSerializer ser = new DataContractSerializer(typeof(Savedata));

		// Only a missing file is caught; other read errors escape the static constructor.
		try
		{
			using(var reader = XmlReader.Create(configFilename))
			{
				var savedata = ((Savedata)ser.ReadObject(reader));
				password_prefix = savedata.password;
				LocalTempDir = savedata.first_tempdir;
				LocalTempDirBig = savedata.second_tempdir;
			}
		}
		catch(FileNotFoundException)
		{
			using(var writer = XmlWriter.Create(configFilename, new XmlWriterSettings() { Indent = true }))
			{
				Savedata savedata;

				savedata = new Savedata()
				{
				    password = password_prefix,
				    first_tempdir = LocalTempDir,
				    second_tempdir = LocalTempDirBig
				};

				ser.WriteObject(writer, savedata);
			}
		}

		// Runs after either branch; an existing directory is left as it is.
		Directory.CreateDirectory(LocalTempDir);
		Directory.CreateDirectory(LocalTempDirBig);
	}
    }
}
