// Stand-in for the content-management host: its file store. Files kept "in the database" are
// rows of the table cu_dbfile in the database that Utility.ConnString names.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Npgsql;
using Renmenex.ContentUpdate.CUBusinessLogic;

namespace Renmenex.ContentUpdate
{
    public enum FileStoreStatus
    {
        filesystem,
        dbfile
    }

    public class DBFile
    {
        static DBFile()
        {
            Execute("CREATE TABLE IF NOT EXISTS cu_dbfile (id serial PRIMARY KEY, path text NOT NULL, filename text NOT NULL, content_type text NOT NULL, " +
                    "size integer NOT NULL, counter integer NOT NULL DEFAULT 0, data bytea NOT NULL, UNIQUE (path, filename))");
        }

        public int ID { get; private set; }

        public string Path { get; set; }

        public string Filename { get; set; }

        /// <summary>How often the file was downloaded.</summary>
        public int Counter { get; set; }

        public int Size { get; private set; }

        public string ContentType { get; private set; }

        public byte[] File { get; private set; }

        /// <summary>Loads the file stored under Path and Filename; ID stays 0 when there is none.</summary>
        public void Search()
        {
            using (NpgsqlConnection connection = Open())
            using (var command = new NpgsqlCommand("SELECT id, counter, size, content_type, data FROM cu_dbfile WHERE path = @path AND filename = @filename", connection))
            {
                command.Parameters.AddWithValue("path", Path);
                command.Parameters.AddWithValue("filename", Filename);
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        ID = reader.GetInt32(0);
                        Counter = reader.GetInt32(1);
                        Size = reader.GetInt32(2);
                        ContentType = reader.GetString(3);
                        File = (byte[])reader[4];
                    }
                }
            }
        }

        public void Update()
        {
            Execute("UPDATE cu_dbfile SET counter = @counter WHERE id = @id", "counter", Counter, "id", ID);
        }

        internal void Save(string contentType, byte[] data)
        {
            Execute("INSERT INTO cu_dbfile (path, filename, content_type, size, data) VALUES (@path, @filename, @contentType, @size, @data) " +
                    "ON CONFLICT (path, filename) DO UPDATE SET content_type = @contentType, size = @size, data = @data, counter = 0",
                    "path", Path, "filename", Filename, "contentType", contentType ?? "", "size", data.Length, "data", data);
        }

        private static NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(Utility.ConnString);
            connection.Open();
            return connection;
        }

        private static void Execute(string sql, params object[] namesAndValues)
        {
            using (NpgsqlConnection connection = Open())
            using (var command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
                command.ExecuteNonQuery();
            }
        }
    }

    public class FileUpload
    {
        /// <summary>Stores the posted file where the file's FileStore says, and its name, type and size (in KB) on the file.</summary>
        public void NewUpdateFile(bool isNew, int language, File file, HttpPostedFile postedFile, int contactId)
        {
            byte[] data;
            using (var buffer = new MemoryStream())
            {
                postedFile.InputStream.CopyTo(buffer);
                data = buffer.ToArray();
            }

            file.LanguageCode = language;
            file.FileName = UtilCommon.GetValidFilename(System.IO.Path.GetFileName(postedFile.FileName), "file", false);
            file.Properties["FileType"].Value = System.IO.Path.GetExtension(file.FileName).TrimStart('.');
            file.Properties["Size"].Value = (data.Length / 1024m).ToString(CultureInfo.InvariantCulture);

            string templatePath = file.Properties["templatepath"].Value;
            if (file.FileStore == FileStoreStatus.dbfile)
            {
                new DBFile { Path = templatePath, Filename = file.FileName }.Save(postedFile.ContentType, data);
            }
            else
            {
                System.IO.File.WriteAllBytes(HostingEnvironment.MapPath(templatePath) + file.FileName, data);
            }
        }

        /// <summary>The file of the set's entries that holds that name, in any language, else null.</summary>
        public File FindExistingFile(ObjectSet set, string fileName)
        {
            foreach (Relation entry in set.ChildRelations)
            {
                foreach (Relation child in entry.ChildObj.ChildRelations)
                {
                    if (child.ChildObj.ClassId == 9 && child.ChildObj.Node.Values.Any(value => value.Key.EndsWith("|Filename", StringComparison.OrdinalIgnoreCase) && string.Equals(value.Value, fileName, StringComparison.OrdinalIgnoreCase)))
                    {
                        return new File(child.ChildObj.Id);
                    }
                }
            }
            return null;
        }

        public int FindExistingFileId(ObjectSet set, string fileName)
        {
            File file = FindExistingFile(set, fileName);
            return file == null ? 0 : file.Id;
        }
    }
}
