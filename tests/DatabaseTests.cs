/*
 * Checks Tables, Campos and Common, and the classes that Tables.Create writes, against the
 * database named in the test project's own config. SiteFixture builds a temporary site folder and
 * hosts an ASP.NET application on it. Inside that application it creates TestCliente, then
 * describes TestCliente's columns in Campos, then creates TestPedido. The tests check the results
 * with plain SqlConnections through Scalar, compile the generated App_Code files and call their
 * static methods by reflection. The fixture is built once for the class and all tests share its
 * tables and rows, so counts are compared before and after a step instead of as fixed totals.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using Microsoft.CSharp;
using Xunit;

namespace ALVATIA.Tests
{
    // Runs a job inside an ASP.NET application on a site folder, as a page of the site does.
    public class Site : MarshalByRefObject
    {
        /// <summary>
        /// Host is a proxy to an object in the hosted application's AppDomain, so the job runs
        /// there. A current HttpContext with an empty page, empty query and discarded output is set
        /// first, so the job's code sees one.
        /// </summary>
        public void Run(CrossAppDomainDelegate job)
        {
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter()));
            job();
        }
    }

    // A site whose Web.config points at the database of the tests' own config, with TestCliente and
    // TestPedido created as a site would: the referenced table's columns are described in Campos first.
    public class SiteFixture
    {
        /// <summary>
        /// A Guid in the folder name gives each fixture its own site folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "alvatia-site-" + Guid.NewGuid().ToString("N"));
        public readonly Site Host;

        public SiteFixture()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "App_Code"));
            string bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
            // ApplicationHost.CreateApplicationHost loads Site from the site's bin folder, so
            // every DLL of the test output is copied there, which also brings in the assembly with
            // Tables.
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(dll, Path.Combine(bin, Path.GetFileName(dll)));
            // The site's ALVATIA connection string is the tests' own, so the hosted code and the
            // tests' direct queries reach the same database.
            File.WriteAllText(Path.Combine(Dir, "Web.config"), "<configuration><connectionStrings><add name=\"ALVATIA\" connectionString=\""
                + DatabaseTests.Connection + "\" /></connectionStrings></configuration>");
            Host = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", Dir);

            // The Campos rows go in through the tests' connection between the two creations, so
            // TestCliente's columns are described before TestPedido, which refers to it, is
            // created.
            Host.Run(CreateCliente);
            foreach (string coluna in new[] { "Id", "Nome", "Ativo", "Limite", "Desde" })
                DatabaseTests.Scalar("INSERT INTO Campos (TABELA, COLUNA, NOME, DESCRICAO) VALUES (@Tabela, @Coluna, @Nome, @Descricao)",
                    new SqlParameter("@Tabela", "TestCliente"), new SqlParameter("@Coluna", coluna),
                    new SqlParameter("@Nome", "Cliente " + coluna), new SqlParameter("@Descricao", coluna + " do cliente"));
            Host.Run(CreatePedido);
        }

        public static void CreateCliente()
        {
            // The "1" given for Ativo is what the generated Insert procedure stores when @Ativo is
            // left out, as CreateMakesTablesKeysProceduresAndTheDataClassOnce checks.
            Tables.Create("TestCliente", new List<Tables.Columns>
            {
                new Tables.Columns("Id", "int", null, false, true, null, true),
                new Tables.Columns("Nome", "varchar", "50", false, false, null, false),
                new Tables.Columns("Ativo", "tinyint", null, false, false, "1", false),
                new Tables.Columns("Limite", "decimal", "10,2"),
                new Tables.Columns("Desde", "datetime"),
            });
        }

        public static void CreatePedido()
        {
            // This constraint from TestClienteId to TestCliente.Id is expected to appear as
            // FK_TestPedido_TestCliente.
            Tables.Create("TestPedido", new List<Tables.Columns>
            {
                new Tables.Columns("Id", "int", null, false, true, null, true),
                new Tables.Columns("TestClienteId", "int", null, false, false, null, false),
                new Tables.Columns("Descricao", "varchar", "100"),
            }, new List<Tables.Constraints> { new Tables.Constraints("TestClienteId", "TestCliente", "Id") });
        }
    }

    public class DatabaseTests : IClassFixture<SiteFixture>
    {
        public static readonly string Connection = ConfigurationManager.ConnectionStrings["ALVATIA"].ConnectionString;
        readonly SiteFixture site;

        public DatabaseTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// Each call opens and disposes its own connection. Statements that return no rows, such as
        /// the setup INSERTs, simply give null.
        /// </summary>
        public static object Scalar(string sql, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(Connection))
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddRange(parameters);
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        static int Count(string table)
        {
            // The table name is put into the SQL as it stands, so only fixed names are passed
            // here.
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM " + table));
        }

        [Fact]
        public void CreateMakesTablesKeysProceduresAndTheDataClassOnce()
        {
            // Each name must appear exactly once in sys.objects, covering the tables, the foreign
            // key and the five procedures made for each table.
            var names = new List<string> { "Campos", "Campos_Select", "TestCliente", "TestPedido", "FK_TestPedido_TestCliente" };
            foreach (string table in new[] { "TestCliente", "TestPedido" })
                names.AddRange(new[] { "_Insert", "_Update", "_Delete", "_Select", "_SelectById" }.Select(p => table + p));
            foreach (string name in names)
                Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM sys.objects WHERE name = @Nome", new SqlParameter("@Nome", name))));

            // The column's Default is the procedure's default for a parameter left out.
            var cmd = Common._SqlComm("TestCliente_Insert", CommandType.StoredProcedure);
            cmd.Parameters.AddWithValue("@Nome", "Sem ativo");
            cmd.Parameters.AddWithValue("@Limite", DBNull.Value);
            cmd.Parameters.AddWithValue("@Desde", DBNull.Value);
            SqlDataReader r = Common.QueryDataReader(cmd);
            Assert.True(r.Read());
            // Both values are compared as text, so the check does not depend on the CLR type the
            // server gives for tinyint.
            Assert.Equal("1", Scalar("SELECT Ativo FROM TestCliente WHERE Id = @Id", new SqlParameter("@Id", int.Parse(r["Id"].ToString()))).ToString());
            Common.QueryEnd(cmd);

            string file = Path.Combine(site.Dir, "App_Code", "TestCliente.cs");
            // A marker is added to the generated file and Create is run again. The marker must
            // still end the file, so the existing class file is left as it is.
            File.AppendAllText(file, "// kept\n");
            site.Host.Run(SiteFixture.CreateCliente);
            Assert.EndsWith("// kept\n", File.ReadAllText(file));
        }

        static object Call(Type type, string method, params object[] args)
        {
            return type.GetMethod(method).Invoke(null, args);
        }

        static object Get(object row, string property)
        {
            return row.GetType().GetProperty(property).GetValue(row);
        }

        // Compiles the site's App_Code files of these tables, as ASP.NET does.
        Assembly Compile(params string[] tables)
        {
            // The generated classes are compiled against the assembly of Tables, which holds
            // Common, and the result is loaded in memory.
            var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.Data.dll", "System.Web.dll",
                "System.Configuration.dll", typeof(Tables).Assembly.Location }) { GenerateInMemory = true };
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromFile(options,
                tables.Select(t => Path.Combine(site.Dir, "App_Code", t + ".cs")).ToArray());
            // Only errors fail the build, and their text is shown when the assertion fails.
            Assert.Empty(built.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString()));
            return built.CompiledAssembly;
        }

        [Fact]
        public void GeneratedClassesInsertSelectUpdateAndDeleteRows()
        {
            Assembly built = Compile("TestCliente", "TestPedido");
            Type cliente = built.GetType("ALVATIA.TestCliente"), pedido = built.GetType("ALVATIA.TestPedido");

            var desde = new DateTime(2024, 3, 15, 10, 30, 0);
            // Id is not passed. The arguments follow the remaining columns, Nome, Ativo, Limite
            // and Desde, and the new Id comes back as an int.
            int idCliente = (int)Call(cliente, "Insert", "Maria", true, 150.25m, desde);
            int idPedido = (int)Call(pedido, "Insert", idCliente, "Caderno azul");
            Assert.True(idPedido > 0);

            // A TestPedido row also carries the referenced client's columns as TestCliente_
            // properties.
            object row = Call(pedido, "SelecById", idPedido);
            Assert.Equal("Caderno azul", Get(row, "Descricao"));
            Assert.Equal(idCliente, Get(row, "TestClienteId"));
            Assert.Equal("Maria", Get(row, "TestCliente_Nome"));
            Assert.Equal(150.25m, Get(row, "TestCliente_Limite"));
            Assert.Equal(desde, Get(row, "TestCliente_Desde"));
            Assert.Equal(true, Get(row, "TestCliente_Ativo"));

            // The filter finds a pedido both by a word of its own Descricao and by its client's
            // Nome.
            Func<string, IEnumerable<object>> ids = filter => ((IEnumerable)Call(pedido, "Select", filter)).Cast<object>().Select(p => Get(p, "Id"));
            Assert.Contains(idPedido, ids("azul"));
            Assert.Contains(idPedido, ids("Maria"));
            Assert.DoesNotContain(idPedido, ids("vermelho"));

            Call(cliente, "Update", idCliente, "Maria Silva", false, 99.5m, desde);
            row = Call(cliente, "SelecById", idCliente);
            Assert.Equal("Maria Silva", Get(row, "Nome"));
            Assert.Equal(false, Get(row, "Ativo"));
            Assert.Equal(99.5m, Get(row, "Limite"));

            Call(pedido, "Delete", idPedido);
            // SelecById gives null once the row is gone.
            Assert.Null(Call(pedido, "SelecById", idPedido));

            // Each call gives its connection back to the pool, so calling again opens no more connections to the server.
            string port = new SqlConnectionStringBuilder(Connection).DataSource.Split(',')[1];
            Func<int> open = () => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(c => c.RemoteEndPoint.Port.ToString() == port && c.State == TcpState.Established);
            int before = open();
            for (int i = 0; i < 10; i++)
            {
                object id = Call(cliente, "Insert", "Cliente " + i, true, 1m, desde);
                Assert.NotNull(Call(cliente, "SelecById", id));
                Assert.NotEmpty((IEnumerable)Call(cliente, "Select", "Cliente " + i));
            }
            Assert.Equal(before, open());
        }

        /// <summary>
        /// TestItem has a two-column key, a varchar and an int, and neither is flagged as identity
        /// like Id in the other tables.
        /// </summary>
        public static void CreateItem()
        {
            Tables.Create("TestItem", new List<Tables.Columns>
            {
                new Tables.Columns("Codigo", "varchar", "10", false, true, null, false),
                new Tables.Columns("Linha", "int", null, false, true, null, false),
                new Tables.Columns("Nota", "nvarchar", "50"),
            });
        }

        [Fact]
        public void GeneratedClassOfATableWithATextAndAnIntegerKeyTakesBoth()
        {
            site.Host.Run(CreateItem);
            Type item = Compile("TestItem").GetType("ALVATIA.TestItem");
            Call(item, "Insert", "A-1", 1, "primeira");
            Call(item, "Insert", "A-1", 2, "segunda");

            // Delete and SelecById take both key values, so only row (A-1, 1) goes and row (A-1,
            // 2) stays.
            Call(item, "Delete", "A-1", 1);
            Assert.Null(Call(item, "SelecById", "A-1", 1));
            Assert.Equal("segunda", Get(Call(item, "SelecById", "A-1", 2), "Nota"));
        }

        [Fact]
        public void CamposSelectDescribesEachColumnFromTheDictionaryOrItsOwnName()
        {
            // Only Descricao of TestPedido gets a Campos row here, with the name "Pedido".
            Scalar("INSERT INTO Campos (TABELA, COLUNA, NOME, DESCRICAO) VALUES (@Tabela, @Coluna, @Nome, @Descricao)",
                new SqlParameter("@Tabela", "TestPedido"), new SqlParameter("@Coluna", "Descricao"),
                new SqlParameter("@Nome", "Pedido"), new SqlParameter("@Descricao", "O que foi pedido"));

            List<Campos> campos = Campos.Select("TestPedido");
            // Columns with no Campos row keep their own column name as Nome and get an empty
            // Descricao. The names are sorted because the order Select returns them in is not
            // checked.
            Assert.Equal(new[] { "Id", "Pedido", "TestClienteId" }, campos.Select(c => c.Nome).OrderBy(n => n));
            Campos descricao = campos.Single(c => c.Nome == "Pedido");
            Assert.Equal(new[] { "TestPedido", "Descricao", "O que foi pedido", "YES", "varchar" },
                new[] { descricao.Tabela, descricao.Coluna, descricao.Descricao, descricao.Nullable, descricao.DataType });
            Campos id = campos.Single(c => c.Nome == "Id");
            Assert.Equal(new[] { "", "NO", "int" }, new[] { id.Descricao, id.Nullable, id.DataType });

            // A table that does not exist gives an empty list, not null.
            Assert.Empty(Campos.Select("NoSuchTable"));
        }

        public static void CreateTemp()
        {
            Tables.Create("TempTeste", new List<Tables.Columns>
            {
                new Tables.Columns("Id", "int", null, false, true, null, true),
                new Tables.Columns("Nome", "varchar", "50"),
            });
        }

        [Fact]
        public void DeleteTempEmptiesTheTempTablesOnly()
        {
            site.Host.Run(CreateTemp);
            Scalar("INSERT INTO TempTeste (Nome) VALUES (@Nome)", new SqlParameter("@Nome", "temporario"));
            Scalar("INSERT INTO TestCliente (Nome) VALUES (@Nome)", new SqlParameter("@Nome", "fica"));
            int clientes = Count("TestCliente");

            // DeleteTemp is called in the test's own AppDomain, so it uses the tests' connection
            // string, which is the same one the site uses.
            Tables.DeleteTemp();

            Assert.Equal(0, Count("TempTeste"));
            Assert.Equal(clientes, Count("TestCliente"));
        }
    }
}
