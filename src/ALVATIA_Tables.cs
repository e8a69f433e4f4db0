using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Collections.Generic;



namespace ALVATIA
{
    public class Tables
    {
        public class Columns
        {
            private string _Name;
            public string Name
            {
                get { return _Name; }
                set { _Name = value; }
            }

            private string _Type;
            public string Type
            {
                get { return _Type; }
                set { _Type = value; }
            }

            private string _Length;
            public string Length
            {
                get { return _Length; }
                set { _Length = value; }
            }

            private bool _Null;
            public bool Null
            {
                get { return _Null; }
                set { _Null = value; }
            }

            private bool _IsKey;
            public bool IsKey
            {
                get { return _IsKey; }
                set { _IsKey = value; }
            }

            private string _Default;
            public string Default
            {
                get { return _Default; }
                set { _Default = value; }
            }

            private bool _IsIdentity;
            public bool IsIdentity
            {
                get { return _IsIdentity; }
                set { _IsIdentity = value; }
            }

            public Columns(string Name_, string Type_, string Length_, bool Null_, bool IsKey_, string Default_, bool IsIdentity_)
            {
                this._Name = Name_;
                this._Type = Type_;
                this._Length = Length_;
                this._Null = Null_;
                this._IsKey = IsKey_;
                this._Default = Default_;
                this._IsIdentity = IsIdentity_;
            }

            public Columns(string Name_, string Type_, string Length_)
            {
                this._Name = Name_;
                this._Type = Type_;
                this._Length = Length_;
                this._Null = true;
                this._IsKey = false;
                this._Default = null;
                this._IsIdentity = false;
            }

            public Columns(string Name_, string Type_)
            {
                this._Name = Name_;
                this._Type = Type_;
                this._Length = null;
                this._Null = true;
                this._IsKey = false;
                this._Default = null;
                this._IsIdentity = false;
            }
        }

        public class Constraints
        {
            private string _Column1;
            public string Column1
            {
                get { return _Column1; }
                set { _Column1 = value; }
            }

            private string _Table2;
            public string Table2
            {
                get { return _Table2; }
                set { _Table2 = value; }
            }

            private string _Column2;
            public string Column2
            {
                get { return _Column2; }
                set { _Column2 = value; }
            }

            public Constraints(string Column1_, string Table2_, string Column2_)
            {
                this._Column1 = Column1_;
                this._Table2 = Table2_;
                this._Column2 = Column2_;
            }
        }


        public static void Create(string Name, List<Columns> Columns, List<Constraints> Constraints)
        {

            List<Columns> Cls = Columns.Where(x => x.IsIdentity == false).ToList();
            List<Columns> Pk = Columns.Where(x => x.IsKey == true).ToList();
            List<Columns> Txt = Columns.Where(x => x.Type == "varchar").ToList();

            string sql = null;
            SqlCommand cmd = null;

            // Cria campos caso não exista.
            #region Create Campos
            sql = @"
            SET ANSI_NULLS ON

            SET QUOTED_IDENTIFIER ON

            SET ANSI_PADDING ON
            
            IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Campos]') AND type in (N'U'))
            BEGIN
            CREATE TABLE [dbo].[Campos](
	            [TABELA] [varchar](50) NOT NULL,
	            [COLUNA] [varchar](50) NOT NULL,
	            [NOME] [varchar](50) NOT NULL,
	            [DESCRICAO] [varchar](50) NOT NULL
            ) ON [PRIMARY]
            END

            SET ANSI_PADDING OFF
            ";
            cmd = Common._SqlComm(sql, CommandType.Text);
            Common.QueryExecute(cmd);

            sql = null;
            cmd = null;
            #endregion

            // Cria tabela caso não exista.
            #region Table
            sql = @"
                SET ANSI_NULLS ON

                SET QUOTED_IDENTIFIER ON

                SET ANSI_PADDING ON
                
                IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + Name + @"]') AND type in (N'U'))
                BEGIN
                CREATE TABLE [dbo].[" + Name + @"](
            ";
            for (int i = 0; i < Columns.Count; i++)
            {
                Columns Col = Columns[i];

                sql += @"
                    " + (i > 0 ? ", " : "") + @"[" + Col.Name + @"] [" + Col.Type + @"]" + (Col.Length != null ? "(" + Col.Length + ")" : "") + @" " + (Col.IsIdentity ? "IDENTITY(1,1)" : "") + @" " + (!Col.Null ? "NOT" : "") + @" NULL 
                ";
            }

            if (Pk.Count > 0)
            {
                sql += @"
                CONSTRAINT [PK__" + Name + @"__PrimaryKeys] PRIMARY KEY CLUSTERED 
                (   
            ";
                for (int i = 0; i < Pk.Count; i++)
                {
                    sql += @"
                    " + (i > 0 ? ", " : "") + @"[" + Pk[i].Name + @"] ASC
                ";
                }

                sql += @") WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
            }

            sql += @"
                    ) ON [PRIMARY]
                END

                SET ANSI_PADDING OFF
            ";

            // Cria Defaults
            foreach (Columns Col in Columns.Where(x => x.Default != null).ToList())
            {
                sql += @"
                    IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[DF_" + Name + @"_" + Col.Name + @"]') AND parent_object_id = OBJECT_ID(N'[dbo].[" + Name + @"]'))
                    ALTER TABLE [dbo].[" + Name + @"]  ADD  CONSTRAINT [DF_" + Name + @"_" + Col.Name + @"]  DEFAULT ((" + Col.Default + @")) FOR [" + Col.Name + @"]
                ";
            }

            cmd = Common._SqlComm(sql, CommandType.Text);
            Common.QueryExecute(cmd);

            sql = null;
            cmd = null;
            #endregion

            // Cria Constraints no Banco
            foreach (Constraints con in Constraints)
            {
                sql = @"
                    IF NOT EXISTS (SELECT * FROM sys.foreign_keys WHERE object_id = OBJECT_ID(N'[dbo].[FK_" + Name + @"_" + con.Table2 + @"]') AND parent_object_id = OBJECT_ID(N'[dbo].[" + Name + @"]'))
                    ALTER TABLE [dbo].[" + Name + @"]  WITH CHECK ADD  CONSTRAINT [FK_" + Name + @"_" + con.Table2 + @"] FOREIGN KEY(";
                string[] Columns2 = con.Column2.Split(',');

                for (int i = 0; i < Columns2.Length; i++)
                {
                    sql += @"" + (i > 0 ? ", " : "") + @"[" + con.Column1.Split(',')[i] + "]";
                }

                sql += @")
                    REFERENCES [dbo].[" + con.Table2 + @"] (";

                for (int i = 0; i < Columns2.Length; i++)
                {
                    sql += @"" + (i > 0 ? ", " : "") + @"[" + Columns2[i] + @"]";
                }

                sql += @")
                ";

                cmd = Common._SqlComm(sql, CommandType.Text);
                Common.QueryExecute(cmd);

                sql = null;
                cmd = null;
            }

            #region SP_Select Campos
            sql = @"
            IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Campos_Select]') AND type in (N'P', N'PC'))
            BEGIN
            EXEC dbo.sp_executesql @statement = N'
            CREATE PROCEDURE [dbo].[Campos_Select]
	            @DB varchar(20),
	            @Tabela varchar(50)
            AS
            BEGIN
	            SELECT
             (Case
              When Campos.Nome Is Null Then Information_Schema.Columns.Column_Name
              Else Campos.Nome
             End) as Nome,
             Campos.Tabela,
             Campos.Descricao,
             Campos.Coluna,
             Information_Schema.Columns.Is_Nullable as Nullable,
             Information_Schema.Columns.Data_Type as DataType

            FROM
             Information_Schema.Columns (Nolock)

             Left Outer Join Campos (nolock) on
              Campos.Tabela = Information_Schema.Columns.Table_Name
              And Campos.Coluna = Information_Schema.Columns.Column_Name

            WHERE
             Information_Schema.Columns.Table_Catalog = @DB
             And Information_Schema.Columns.Table_Name = @Tabela
            END'
            END
            ";
            cmd = Common._SqlComm(sql, CommandType.Text);
            Common.QueryExecute(cmd);

            sql = null;
            cmd = null;
            #endregion

            #region SP_Insert
            sql = @"
                IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + Name + @"_Insert]') AND type in (N'P', N'PC'))
                BEGIN
                EXEC dbo.sp_executesql @statement = N'
                CREATE PROCEDURE [dbo].[" + Name + @"_Insert]
            ";
            for (int i = 0; i < Cls.Count; i++)
            {
                Columns Col = Cls[i];
                sql += @"
                    " + (i > 0 ? ", " : "") + @"@" + Col.Name + @" " + Col.Type + @"" + (Col.Length != null ? "(" + Col.Length + ")" : "") +
                (Col.Default != null ? "= ''" + Col.Default + "''" : "") + @"
                ";
            }
            sql += @"
                AS
                BEGIN
	                SET DATEFORMAT DMY
	
	                INSERT INTO
		                " + Name + @" (";

            for (int i = 0; i < Cls.Count; i++)
            {
                Columns Col = Cls[i];
                sql += (i > 0 ? ", " : "") + Col.Name;
            }

            sql += @")

	                VALUES
		                (";

            for (int i = 0; i < Cls.Count; i++)
            {
                Columns Col = Cls[i];
                sql += (i > 0 ? ", " : "") + "@" + Col.Name;
            }

            sql += @")
            ";

            if (Columns.Where(x => x.IsIdentity == true).ToList().Count > 0)
            {
                sql += @"
	                SELECT @@IDENTITY " + Columns.Where(x => x.IsIdentity == true).ToList()[0].Name + @" FROM " + Name + @" (nolock)
                ";
            }

            sql += @"
                END'
                END
            ";
            cmd = Common._SqlComm(sql, CommandType.Text);
            Common.QueryExecute(cmd);

            sql = null;
            cmd = null;
            #endregion

            #region SP_Update
            sql = @"
                IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + Name + @"_Update]') AND type in (N'P', N'PC'))
                BEGIN
                EXEC dbo.sp_executesql @statement = N'
                
                CREATE PROCEDURE [dbo].[" + Name + @"_Update]
            ";
            for (int i = 0; i < Columns.Count; i++)
            {
                Columns Col = Columns[i];
                sql += @"
                    " + (i > 0 ? ", " : "") + @"@" + Col.Name + @" " + Col.Type + @"" + (Col.Length != null ? "(" + Col.Length + ")" : "") +
                (Col.Default != null ? "= ''" + Col.Default + "''" : "") + @"
                ";
            }
            sql += @"
                AS
                BEGIN
	                SET DATEFORMAT DMY
	
	                UPDATE
		                " + Name + @"
	
	                SET
            ";

            for (int i = 0; i < Cls.Count; i++)
            {
                Columns Col = Cls[i];
                sql += @"
                    " + (i > 0 ? ", " : "") + Col.Name + @" = @" + Col.Name + @"
                ";
            }

            sql += @"

	                WHERE
                        1 = 1
            ";

            foreach (Columns Col in Pk)
            {
                sql += @"
                And " + Name + @"." + Col.Name + @" = @" + Col.Name + @"
                ";
            }

            sql += @"

                END'
                END
            ";
            cmd = Common._SqlComm(sql, CommandType.Text);
            Common.QueryExecute(cmd);

            sql = null;
            cmd = null;
            #endregion

            #region SP_Delete
            sql = @"
                IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + Name + @"_Delete]') AND type in (N'P', N'PC'))
                BEGIN
                EXEC dbo.sp_executesql @statement = N'
                
                CREATE PROCEDURE [dbo].[" + Name + @"_Delete]
            ";

            for (int i = 0; i < Pk.Count; i++)
            {
                sql += @"
                    " + (i > 0 ? ", " : "") + "@" + Pk[i].Name + @" " + Pk[i].Type + @"" + (Pk[i].Length != null ? "(" + Pk[i].Length + ")" : "") +
                (Pk[i].Default != null ? "= ''" + Pk[i].Default + "''" : "") + @"";
            }

            sql += @"
                AS
                BEGIN
	                SET DATEFORMAT DMY
	
	                DELETE FROM
		                " + Name + @"

	                WHERE
                                   1 = 1
            ";

            foreach (Columns Col in Pk)
            {
                sql += @"
                And " + Name + @"." + Col.Name + @" = @" + Col.Name + @"
                ";
            }

            sql += @"
                END'
                END
            ";
            cmd = Common._SqlComm(sql, CommandType.Text);
            Common.QueryExecute(cmd);

            sql = null;
            cmd = null;
            #endregion

            // SP - SELECT
            #region SP_Select
            sql = @"
                IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + Name + @"_Select]') AND type in (N'P', N'PC'))
                BEGIN
                EXEC dbo.sp_executesql @statement = N'
                
                CREATE PROCEDURE [dbo].[" + Name + @"_Select]
	                @Filter varchar(100) = ''%''
                AS
                BEGIN
	                SET DATEFORMAT DMY
	
	                SELECT
            ";

            for (int i = 0; i < Columns.Count; i++)
            {
                Columns Col = Columns[i];

                if (Col.Name != "*")
                {
                    sql += @"
                    " + (i > 0 ? ", " : "") + @"" + Name + @"." + Col.Name;
                }
            }

            for (int j = 0; j < Constraints.Count; j++)
            {
                Constraints ConInner = Constraints[j];
                string Alias_j = "InnerTable_" + j.ToString();
                List<Campos> Lst_CamposInner = Campos.Select(ConInner.Table2).Where(x => x.Coluna != "*").ToList();

                foreach (Campos Cmp in Lst_CamposInner)
                {
                    sql += @"
                        , " + Alias_j + "." + Cmp.Coluna + " as [" + ConInner.Table2 + "_" + Cmp.Coluna + @"]
                    ";
                }
            }

            sql += @"
	                FROM
		                " + Name + @" (nolock)
            ";

            for (int i = 0; i < Constraints.Count; i++)
            {
                Constraints ConInner = Constraints[i];
                string Alias_i = "InnerTable_" + i.ToString();

                sql += @"
                        Inner Join " + ConInner.Table2 + @" " + Alias_i + @" (nolock) on
                ";
                string[] Columns2 = ConInner.Column2.Split(',');

                for (int j = 0; j < Columns2.Length; j++)
                {
                    sql += @"
                        " + (j > 0 ? "And " : "") + @"" + Alias_i + @"." + Columns2[j] + @" = " + Name + @"." + ConInner.Column1.Split(',')[j] + @"
                    ";
                }
            }

            sql += @"
	                WHERE
		                (
                            1 = 0";

            for (int i = 0; i < Txt.Count; i++)
            {
                Columns Col = Txt[i];
                sql += @"
			                Or " + Name + @"." + Col.Name + @" like ''%'' + @Filter + ''%''";
            }

            for (int i = 0; i < Constraints.Count; i++)
            {
                Constraints ConInner = Constraints[i];
                string Alias_i = "InnerTable_" + i.ToString();
                List<Campos> Lst_CamposInner = Campos.Select(ConInner.Table2).Where(x => x.Coluna != "*").ToList();

                foreach (Campos Cmp in Lst_CamposInner)
                {
                    if (Cmp.DataType == "varchar")
                    {
                        sql += @"
			                Or " + Alias_i + "." + Cmp.Coluna + @" like ''%'' + @Filter + ''%''";
                    }
                }
            }

            sql += @"
		                )

                END'
                END
            ";

            cmd = Common._SqlComm(sql, CommandType.Text);
            Common.QueryExecute(cmd);

            sql = null;
            cmd = null;

            sql = @"
                IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + Name + @"_SelectById]') AND type in (N'P', N'PC'))
                BEGIN
                EXEC dbo.sp_executesql @statement = N'
                
                CREATE PROCEDURE [dbo].[" + Name + @"_SelectById]
            ";

            for (int i = 0; i < Pk.Count; i++)
            {
                sql += @"
                    " + (i > 0 ? ", " : "") + "@" + Pk[i].Name + @" " + Pk[i].Type + @"" + (Pk[i].Length != null ? "(" + Pk[i].Length + ")" : "") +
                (Pk[i].Default != null ? "= ''" + Pk[i].Default + "''" : "") + @"";
            }
            sql += @"
            AS
                BEGIN
	                SET DATEFORMAT DMY
	
	                SELECT
            ";

            for (int i = 0; i < Columns.Count; i++)
            {
                Columns Col = Columns[i];

                if (Col.Name != "*")
                {
                    sql += @"
                        " + (i > 0 ? ", " : "") + @"" + Name + @"." + Col.Name;
                }
            }

            for (int j = 0; j < Constraints.Count; j++)
            {
                Constraints ConInner = Constraints[j];
                string Alias_j = "InnerTable_" + j.ToString();
                List<Campos> Lst_CamposInner = Campos.Select(ConInner.Table2);

                foreach (Campos Cmp in Lst_CamposInner)
                {
                    if (Cmp.Coluna != "*")
                    {
                        sql += @"
                        , " + Alias_j + "." + Cmp.Coluna + " as [" + ConInner.Table2 + "_" + Cmp.Coluna + @"]
                    ";
                    }
                }
            }

            sql += @"
	                FROM
		                " + Name + @" (nolock)
            ";

            for (int i = 0; i < Constraints.Count; i++)
            {
                Constraints ConInner = Constraints[i];
                string Alias_i = "InnerTable_" + i.ToString();

                sql += @"
                        Inner Join " + ConInner.Table2 + @" " + Alias_i + @" (nolock) on
                ";
                string[] Columns2 = ConInner.Column2.Split(',');

                for (int j = 0; j < Columns2.Length; j++)
                {
                    sql += @"
                        " + (j > 0 ? "And " : "") + @"" + Alias_i + @"." + Columns2[j] + @" = " + Name + @"." + ConInner.Column1.Split(',')[j] + @"
                    ";
                }
            }
            sql += @"
	                WHERE
		                           1 = 1
            ";

            foreach (Columns Col in Pk)
            {
                sql += @"
                And " + Name + @"." + Col.Name + @" = @" + Col.Name + @"
                ";
            }

            sql += @"                
                END'
                END
            ";

            cmd = Common._SqlComm(sql, CommandType.Text);
            Common.QueryExecute(cmd);

            sql = null;
            cmd = null;
            #endregion

            #region Create .cs File
            string codeFile = HttpContext.Current.Server.MapPath("~/") + "\\App_Code\\" + Name + ".cs";
            if (!System.IO.File.Exists(codeFile))
            {
                System.IO.FileInfo file = new System.IO.FileInfo(codeFile);
                System.IO.FileStream fs = file.Create();
                fs.Close();

                List<string> content = new List<string>();

                string Str = @"using System;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace ALVATIA
{
    [System.ComponentModel.DataObject]
    public class " + Name + @"
    {
        #region Set Variables";

                foreach (Columns Col in Columns)
                {
                    if (Col.Name != "*")
                    {
                        Str += @"
        #region " + Col.Name + @"
        private " + TipoParam(Col.Type) + @" _" + Col.Name + @";

        public " + TipoParam(Col.Type) + @" " + Col.Name + @"
        {
            get { return _" + Col.Name + @"; }
            set { _" + Col.Name + @" = value; }
        }
        #endregion
                ";
                    }
                }


                foreach (Constraints c in Constraints)
                {
                    foreach (Campos k in Campos.Select(c.Table2))
                    {
                        if (k.Coluna != "*")
                        {
                            Str += @"
        #region " + c.Table2 + @"_" + k.Coluna + @"
        private " + TipoParam(k.DataType) + @" _" + c.Table2 + @"_" + k.Coluna + @";

        public " + TipoParam(k.DataType) + @" " + c.Table2 + @"_" + k.Coluna + @"
        {
            get { return _" + c.Table2 + @"_" + k.Coluna + @"; }
            set { _" + c.Table2 + @"_" + k.Coluna + @" = value; }
        }
        #endregion";
                        }
                    }
                }

                Str += @"
        #endregion

        public " + Name + @"(SqlDataReader r)
        {";

                foreach (Columns Col in Columns)
                {
                    if (Col.Name != "*")
                    {
                        Str += @"
            #region " + Col.Name + @"
            try
            {
                    ";

                        if (TipoParam(Col.Type) == "bool")
                        {
                            Str += @"_" + Col.Name + @" = (r[""" + Col.Name + @"""].ToString() == ""1"" ? true : false);";
                        }
                        else
                        {
                            Str += @"_" + Col.Name + @" = " + (TipoParam(Col.Type) != "string" ? TipoParam(Col.Type) + ".Parse(" : "") + @"r[""" + Col.Name + @"""].ToString()" + (TipoParam(Col.Type) != "string" ? ")" : "") + @";";
                        }

                        Str += @"
            }
            catch { }
            #endregion";
                    }
                }

                foreach (Constraints c in Constraints)
                {
                    foreach (Campos k in Campos.Select(c.Table2))
                    {
                        if (k.Coluna != "*")
                        {
                            Str += @"
            #region " + c.Table2 + "_" + k.Coluna + @"
            try
            {
                    ";

                            if (TipoParam(k.DataType) == "bool")
                            {
                                Str += @"_" + c.Table2 + "_" + k.Coluna + @" = (r[""" + c.Table2 + "_" + k.Coluna + @"""].ToString() == ""1"" ? true : false);";
                            }
                            else
                            {
                                Str += @"_" + c.Table2 + "_" + k.Coluna + @" = " + (TipoParam(k.DataType) != "string" ? TipoParam(k.DataType) + ".Parse(" : "") + @"r[""" + c.Table2 + "_" + k.Coluna + @"""].ToString()" + (TipoParam(k.DataType) != "string" ? ")" : "") + @";";
                            }

                            Str += @"
            }
            catch { }
            #endregion";
                        }
                    }
                }

                Str += @"
        }";


                Str += @"
        #region Insert
        [System.ComponentModel.DataObjectMethod(System.ComponentModel.DataObjectMethodType.Insert, true)]
        public static " + (Pk.Count > 0 ? TipoParam(Pk[0].Type) : "void") + @" Insert(";
                for (int i = 0; i < Cls.Count; i++)
                {
                    Str += @"" + (i > 0 ? ", " : "") + TipoParam(Cls[i].Type) + @" " + Cls[i].Name;
                }
                Str += @")
        {
            " + (Pk.Count > 0 ? TipoParam(Pk[0].Type) + " result = default(" + TipoParam(Pk[0].Type) + ");" : "") + @"

            try
            {
                #region Set Sql Variables
                SqlCommand cmd = ALVATIA.Common._SqlComm(""" + Name + @"_Insert"", CommandType.StoredProcedure);";
                foreach (Columns p in Cls)
                {
                    Str += @"
                cmd.Parameters.AddWithValue(""@" + p.Name + @""", " + p.Name + @");";
                }
                Str += @"
                #endregion
                ";

                if (Pk.Count > 0)
                {
                    Str += @"
                #region Read Data
                SqlDataReader r = ALVATIA.Common.QueryDataReader(cmd);
                if (r.Read()) result = " + (TipoParam(Pk[0].Type) != "string" ? TipoParam(Pk[0].Type) + ".Parse(" : "") + @"r[""" + Pk[0].Name + @"""].ToString()" + (TipoParam(Pk[0].Type) != "string" ? ")" : "") + @";
                ALVATIA.Common.QueryEnd(cmd);
                #endregion
                    ";
                }
                else
                {
                    Str += @"
                ALVATIA.Common.QueryExecute(cmd);
                ";
                }

                Str += @"

            }
            catch (Exception ex)
            {
                throw ex;
            }

            " + (Pk.Count > 0 ? "return result;" : "") + @"
        }
        #endregion";
                Str += @"
        #region Update
        [System.ComponentModel.DataObjectMethod(System.ComponentModel.DataObjectMethodType.Update, true)]
        public static void Update(";
                for (int i = 0; i < Columns.Count; i++)
                {
                    Str += @"" + (i > 0 ? ", " : "") + TipoParam(Columns[i].Type) + @" " + Columns[i].Name;
                }

                Str += @")
        {
            try
            {
                #region Set Sql Variables
                SqlCommand cmd = ALVATIA.Common._SqlComm(""" + Name + @"_Update"", CommandType.StoredProcedure);";

                foreach (Columns p in Columns)
                {
                    Str += @"
                cmd.Parameters.AddWithValue(""@" + p.Name + @""", " + p.Name + @");";
                }

                Str += @"
                #endregion

                ALVATIA.Common.QueryExecute(cmd);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion";
                Str += @"
        #region Delete
        [System.ComponentModel.DataObjectMethod(System.ComponentModel.DataObjectMethodType.Delete, true)]
        public static void Delete(" + string.Join(", ", Pk.Select(p => TipoParam(p.Type) + " " + p.Name)) + @")
        {
            try
            {
                #region Set Sql Variables
                SqlCommand cmd = ALVATIA.Common._SqlComm(""" + Name + @"_Delete"", CommandType.StoredProcedure);
                ";

                foreach (Columns p in Pk)
                {
                    Str += @"cmd.Parameters.AddWithValue(""@" + p.Name + @""", " + p.Name + @");";
                }

                Str += @"
                #endregion

                ALVATIA.Common.QueryExecute(cmd);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion";

                // SP - SELECT
                Str += @"
        #region Select Voids";

                Str += @"
        #region Select
        [System.ComponentModel.DataObjectMethod(System.ComponentModel.DataObjectMethodType.Select, true)]
        public static List<" + Name + @"> Select(string Filter)
        {
            List<" + Name + @"> result = new List<" + Name + @">();
            try
            {
                #region Set SQL Variables
                SqlCommand cmd = ALVATIA.Common._SqlComm(""" + Name + @"_Select"", CommandType.StoredProcedure);
                cmd.Parameters.AddWithValue(""@Filter"", Filter);
                #endregion

                #region Read Data
                SqlDataReader r = ALVATIA.Common.QueryDataReader(cmd);
                while (r.Read())
                {
                    result.Add(new " + Name + @"(r));
                }
                ALVATIA.Common.QueryEnd(cmd);
                #endregion
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }
        #endregion";



                Str += @"
        #region Select By Id
        [System.ComponentModel.DataObjectMethod(System.ComponentModel.DataObjectMethodType.Select, true)]
        public static " + Name + @" SelecById(" + string.Join(", ", Pk.Select(p => TipoParam(p.Type) + " " + p.Name)) + @")
        {
            " + Name + @" result = null;

            try
            {
                #region Set SQL Variables
                SqlCommand cmd = ALVATIA.Common._SqlComm(""" + Name + @"_SelectById"", CommandType.StoredProcedure);
                ";

                foreach (Columns p in Pk)
                {
                    Str += @"cmd.Parameters.AddWithValue(""@" + p.Name + @""", " + p.Name + @");";
                }

                Str += @"
                #endregion

                #region Read Data
                SqlDataReader r = ALVATIA.Common.QueryDataReader(cmd);
                if (r.Read()) result = new " + Name + @"(r);
                ALVATIA.Common.QueryEnd(cmd);
                #endregion
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }
        #endregion";

                Str += @"
        #endregion";

                Str += @"
    }
}";

                content.Add(Str);
                System.IO.File.WriteAllLines(codeFile, content.ToArray());
            }
            #endregion
        }


        public static void Create(string Name, List<Columns> Columns)
        {
            Create(Name, Columns, new List<Constraints>());
        }

        public static string TipoParam(string s)
        {
            switch (s)
            {
                case "varchar":
                case "text":
                    return "string";
                case "int":
                    return "int";
                case "bigint":
                    return "Int64";
                case "tinyint":
                    return "bool";
                case "datetime":
                    return "DateTime";
                case "decimal":
                    return "decimal";
                case "date":
                    return "DateTime";
            }

            return "string";
        }

        // Deletar Temps
        public static void DeleteTemp()
        {
            SqlCommand cmd = Common._SqlComm("ClearTemps", CommandType.StoredProcedure);
            Common.QueryExecute(cmd);
        }

    }
}
