/*
 * Tests the station's local setup against a test exam server: creating the database, reading and
 * updating parameters, loading the project, subject, students and template, and saving template
 * images and context. Each test opens its own ExamServer, takes a Token from Station and builds
 * the data-access objects on that token, so they all share one station database. Most tests first
 * call CreateDataBase or Loaded, because reads and loads only work once the tables exist. The
 * expected values are whatever the test server hands out, so the tests fail if its seeded exam
 * data changes.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Scan.Core;
using Scan.Model;
using Xunit;

namespace Scan.DataAccess.Tests
{
    /// <summary>
    /// The station's database, parameters, project, subject, students and template.
    /// </summary>
    public class TemplateTests
    {
        [Fact]
        public void CreateDataBaseMakesTheTablesAndTheParameterRow()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                var server = new ServerDal(token);
                // DataBaseCreated reads false before CreateDataBase and true after it, so it
                // tracks the tables rather than the object.
                Assert.False(server.DataBaseCreated);
                Assert.True(server.CreateDataBase());
                Assert.True(server.DataBaseCreated);
                Assert.All(new[] { "Project", "Student", "Template", "Parameter" }, table => Assert.True(ExamServer.Db(token).TableExist(table)));
                // The Project table exists but holds no rows until LoadProject fills it.
                Assert.Empty(new ProjectDal(token).GetCurrentProject().Rows);
            }
        }

        [Fact]
        public void ParameterIsReadAndUpdated()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                new ServerDal(token).CreateDataBase();
                var parameters = new ParameterDal(token);
                var parameter = parameters.GetParameter();
                // These are the defaults that CreateDataBase writes into the single parameter row.
                Assert.Equal(150, parameter.Dpi);
                Assert.True(parameter.AutoStudentInfo);
                Assert.Equal("BlackAndWhite", parameter.ColorSetting);
                Assert.Equal(0.5m, parameter.RegRatio);
                parameter.Dpi = 300;
                parameter.AutoStudentInfo = false;
                parameter.RegRatio = 0.75m;
                // Update returns true, and a fresh GetParameter sees the new values, so they reach
                // the table and not just the object.
                Assert.True(parameters.Update(parameter));
                parameter = parameters.GetParameter();
                Assert.Equal(300, parameter.Dpi);
                Assert.False(parameter.AutoStudentInfo);
                Assert.Equal(0.75m, parameter.RegRatio);
            }
        }

        [Fact]
        public void LoadProjectStoresTheServersProject()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                var server = new ServerDal(token);
                server.CreateDataBase();
                Assert.True(server.LoadProject());
                var project = new ProjectDal(token).GetCurrentProject().Rows[0];
                Assert.Equal("2026年高三期末联考", server.GetCurrentProjectName());
                Assert.Equal("高三", project["GradeName"]);
                // CreateDate comes back from the row as a DateTime, not as text.
                Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), project["CreateDate"]);
            }
        }

        [Fact]
        public void LoadSubjectStoresTheTemplate()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                var server = new ServerDal(token);
                server.CreateDataBase();
                Assert.True(server.LoadSubject());
                var templates = new TemplateDal(token);
                Assert.Equal("物理", server.GetCurrentSubjectName());
                // Image holds the subject's page images as one semicolon-separated string.
                Assert.Equal("A1.jpg;B1.jpg", templates.GetTemplate(7).Rows[0]["Image"]);
                Assert.Equal(170, templates.GetTemplateParameter().RegThresholdValue);
                Assert.Equal(0.45m, templates.GetTemplateParameter().RegRatio);
                // SubjectInfoWithDefault puts the "-请选择-" placeholder row before the real subject
                // names.
                Assert.Equal(new object[] { "-请选择-", "物理" }, templates.SubjectInfoWithDefault().Rows.Cast<System.Data.DataRow>().Select(x => x["Name"]));
                var template = new CheckDal(token).CurrentTemplate();
                Assert.Equal(1, template.Count);
                // Context is the template JSON, and it deserializes into a Paper with 3 objective
                // questions on side A.
                Assert.Equal(3, JsonConvert.DeserializeObject<Paper>(template.Context).AllObjectiveQuestion("A").Count);
            }
        }

        [Fact]
        public void LoadStudentKeepsTheStudentsThisStationMayScan()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                // Loaded sets up the database and loads project, subject and students, and it
                // returns the ServerDal that later tests reuse.
                exam.Loaded(token);
                // token.Students holds only the students this station may scan, keyed by exam
                // code: here 0001 and 0002.
                Assert.Equal(new[] { "0001", "0002" }, token.Students.Keys.OrderBy(x => x));
                // GetSchools yields three schools although only two students are kept, so it does
                // not read from the filtered student set.
                Assert.Equal(new[] { "一中", "三中", "二中" }, new StudentDal(token).GetSchools().OrderBy(x => x));
            }
        }

        [Fact]
        public void LoadStudentFollowsTheSchoolSubjectAndWenliRules()
        {
            using (var exam = new ExamServer())
            {
                // Station("*") widens the station's range, so four students are kept instead of
                // two.
                var token = exam.Station("*");
                var server = exam.Loaded(token);
                Assert.Equal(new[] { "0001", "0002", "0004", "0006" }, token.Students.Keys.OrderBy(x => x));
                token.SchoolAdmin = "一中";
                token.ScanSchools = new[] { "二中" };
                // After SchoolAdmin and ScanSchools change, LoadStudent must run again before
                // token.Students reflects them; 0006 drops out and 0004 stays.
                server.LoadStudent("0");
                Assert.Equal(new[] { "0001", "0002", "0004" }, token.Students.Keys.OrderBy(x => x));
                // Nobody takes 生物, so no subject filter; no student's wenli is 艺术, so none either.
                token.ScanSchools = new string[0];
                token.SubjectName = "生物";
                ExamServer.Db(token).ExecuteNonQuery("UPDATE Template SET SubjectType='艺术'");
                server.LoadStudent("0");
                Assert.Equal(new[] { "0001", "0002", "0003" }, token.Students.Keys.OrderBy(x => x));
            }
        }

        [Fact]
        public void InitTemplateAndSaveImgStoreTheTemplate()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                exam.Loaded(token);
                var templates = new TemplateDal(token);
                var template = new Template { Name = "物理A", Count = 2, Size = 3, Context = "{}" };
                templates.InitTemplate(template, new ParameterDal(token).GetParameter(), "a.jpg;b.jpg;c.jpg");
                // SaveImg(1, …) replaces entry 1 of the semicolon list, counted from 0:
                // "a.jpg;b.jpg;c.jpg" becomes "a.jpg;{"page":2};c.jpg", and it returns 1 for the
                // one row written.
                Assert.Equal(1, templates.SaveImg(1, "{\"page\":2}"));
                template = templates.GetModel();
                Assert.Equal(new object[] { "物理A", 2, 3, "{}" }, new object[] { template.Name, template.Count, template.Size, template.Context });
                // The threshold is 180 here against the 170 that LoadSubject stored, so
                // InitTemplate rewrites the template parameter from the parameter it is given.
                Assert.Equal(180, templates.GetTemplateParameter().RegThresholdValue);
                Assert.Equal("a.jpg;{\"page\":2};c.jpg", templates.GetTemplate(7).Rows[0]["Image"]);
                templates.InitTemplate(template, new ParameterDal(token).GetParameter(), "");
                // After InitTemplate with an empty image list, SaveImg(0, …) changes nothing and
                // returns 0.
                Assert.Equal(0, templates.SaveImg(0, "{}"));
            }
        }

        [Fact]
        public void UpdateContextSavesTheTemplateAndRaisesTheServersCode()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                exam.Loaded(token);
                var templates = new TemplateDal(token);
                var context = templates.GetModel().Context;
                var parameter = new ParameterDal(token).GetParameter();
                Assert.True(templates.UpdateContext(context, parameter, 3, 1));
                // The objective count passed to UpdateContext, 3 here, is stored in the template
                // row's objCnt.
                Assert.Equal(3, templates.GetTemplate(7).Rows[0]["objCnt"]);
                var paper = JsonConvert.DeserializeObject<Paper>(context);
                paper.Pages["A1"].Questions.RemoveAll(x => x.Index == 2);
                // Dropping question 2 from page A1 and passing 2 makes UpdateContext throw with
                // this message instead of saving.
                var error = Assert.Throws<Exception>(() => templates.UpdateContext(JsonConvert.SerializeObject(paper), parameter, 2, 1));
                Assert.Equal("客观题数量与预设置不一致", error.Message);
            }
        }

        [Fact]
        public void UpdateContextSendsTheDerivedSets()
        {
            using (var exam = new ExamServer())
            using (var capture = new CapturingServer())
            {
                var token = exam.Station();
                exam.Loaded(token);
                var templates = new TemplateDal(token);
                var paper = JsonConvert.DeserializeObject<Paper>(templates.GetModel().Context);
                // The page JSON uses single quotes, which Json.NET accepts, and it adds a Shadow
                // graph so that a ShadowValue is sent.
                paper.Pages["B1"] = JsonConvert.DeserializeObject<Page>("{'Name':'B1','Graphs':[{'Property':{'PageIndex':2,'Type':'Shadow'},'Rectangle':'5, 5, 9, 9'}]}");
                // Pointing ServerUrl at the capturing server lets the test read the exact body
                // UpdateContext posts.
                token.ServerUrl = capture.Url;
                templates.UpdateContext(JsonConvert.SerializeObject(paper), new ParameterDal(token).GetParameter(), 3, 1);
                var sent = JObject.Parse(capture.Body);
                // Question 3 is an optional-choice question, so beside obj_1 to obj_3 it adds one
                // file name per choice: obj_3_1 and obj_3_2.
                Assert.Equal(new[] { "obj_1", "obj_2", "obj_3", "obj_3_1", "obj_3_2" }, sent["FileName"].Values<string>());
                // Only the third objective setting is flagged as optional ("1"), and the next line
                // checks its choice numbers joined by "|".
                Assert.Equal(new[] { "0", "0", "1" }, sent["ObjSetting"].Select(x => (string)x["是否选做"]));
                Assert.Equal("1|2", (string)sent["ObjSetting"][2]["选做题号"]);
                // A subjective question spread over two areas sends them as one comma-joined 范围
                // string.
                Assert.Equal("1-0-30-200-80,1-10-120-200-80", (string)sent["SubSetting"][0]["范围"]);
                Assert.Equal("1-0-10-100-20", (string)sent["ShadowValue"]);
            }
        }

        [Fact]
        public void UpdateTemplateCopiesATemplateRow()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                exam.Loaded(token);
                var templates = new TemplateDal(token);
                // Copying row 7 onto id 8 creates that row with the same Name and Context and
                // returns 1.
                Assert.Equal(1, templates.UpdateTemplate(8, templates.GetTemplate(7)));
                var copy = templates.GetTemplate(8).Rows[0];
                Assert.Equal("物理", copy["Name"]);
                Assert.Equal(templates.GetModel().Context, copy["Context"]);
                // A newly created copy leaves Path null instead of taking the source row's value.
                Assert.Equal(DBNull.Value, copy["Path"]);
                // Copying onto an existing row keeps that row's Path.
                ExamServer.Db(token).ExecuteNonQuery("UPDATE Template SET Path='B.jpg' WHERE Id=8");
                Assert.Equal(1, templates.UpdateTemplate(8, templates.GetTemplate(7)));
                Assert.Equal("B.jpg", templates.GetTemplate(8).Rows[0]["Path"]);
            }
        }
    }
}
