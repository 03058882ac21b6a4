using System;
using Scan.DataAccess;
using Scan.Model;

namespace Scan.Example
{
    /// <summary>
    /// Plays the station program's part: a new station database, then the project, subject and
    /// students from the exam server.
    /// Usage: Example.exe SERVER_URL DATABASE_FILE, for example http://127.0.0.1:8700/ /tmp/scan/scan.db
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var token = new Token
            {
                ServerUrl = args[0],
                DbFullFile = args[1],
                DataBaseName = "exam2026",
                ProjectId = 1,
                SubjectId = 7,
                Name = "一中",
                SchoolAdmin = "一中",
            };
            var server = new ServerDal(token);
            server.CreateDataBase();
            server.LoadProject();
            server.LoadSubject();
            token.SubjectName = server.GetCurrentSubjectName();
            server.LoadStudent("0");

            Console.WriteLine("Project: " + server.GetCurrentProjectName());
            Console.WriteLine("Subject: " + token.SubjectName);
            Console.WriteLine("Schools: " + string.Join(", ", new StudentDal(token).GetSchools()));
            Console.WriteLine("Students this station may scan: " + token.Students.Count);
        }
    }
}
