/*
 * Loads column metadata for one table from the "Campos_Select" stored procedure into a list of
 * Campos objects. Select builds the command through Common, passes the database name and the table
 * name, then hands the reader to the constructor once per row. The constructor copies six named
 * result columns into string properties. A column absent from the result leaves its property null,
 * because each read has its own empty catch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;

namespace ALVATIA
{
    [DataObject()]
    public class Campos
    {
        
        /// <summary>
        /// All six fields hold text taken from the reader, so Nullable and DataType are strings
        /// too.
        /// </summary>
        private string _Tabela;
        private string _Coluna;
        private string _Nome;
        private string _Descricao;
        private string _Nullable;
        private string _DataType;
        
        public string Tabela
        {
            get
            {
                return _Tabela;
            }
            set
            {
                 _Tabela = value;
            }
        }
        
        public string Coluna
        {
            get
            {
                return _Coluna;
            }
            set
            {
                 _Coluna = value;
            }
        }
        
        public string Nome
        {
            get
            {
                return _Nome;
            }
            set
            {
                 _Nome = value;
            }
        }
        
        public string Descricao
        {
            get
            {
                return _Descricao;
            }
            set
            {
                 _Descricao = value;
            }
        }
        
        public string Nullable
        {
            get
            {
                return _Nullable;
            }
            set
            {
                 _Nullable = value;
            }
        }
        
        public string DataType
        {
            get
            {
                return _DataType;
            }
            set
            {
                 _DataType = value;
            }
        }
        
        /// <summary>
        /// The fields are reset to null first, and each column is read in a separate try so that
        /// one missing column does not stop the rest. A database NULL becomes an empty string
        /// through DBNull.ToString, not null.
        /// </summary>
        public Campos(SqlDataReader r)
        {
            _Tabela = null;
            _Coluna = null;
            _Nome = null;
            _Descricao = null;
            _Nullable = null;
            _DataType = null;
            
            try
            {
                Tabela = r["TABELA"].ToString();
            }
            catch
            {
            }
            
            try
            {
                Coluna = r["COLUNA"].ToString();
            }
            catch
            {
            }
            
            try
            {
                Nome = r["NOME"].ToString();
            }
            catch
            {
            }
            
            try
            {
                Descricao = r["DESCRICAO"].ToString();
            }
            catch
            {
            }
            
            try
            {
                Nullable = r["NULLABLE"].ToString();
            }
            catch
            {
            }
            
            try
            {
                DataType = r["DATATYPE"].ToString();
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// The attribute marks Select as the default select method for data-source controls that
        /// bind to Campos.
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public static List<Campos> Select(string Tabela)
        {
            List<Campos> _Lista = new List<Campos>();
            
            try
            {
                SqlCommand cmd = Common._SqlComm("Campos_Select", CommandType.StoredProcedure);
                
                // The database name from Common is passed along with the table, so the procedure
                // receives both as parameters.
                cmd.Parameters.AddWithValue("@DB", Common._DBName);
                cmd.Parameters.AddWithValue("@Tabela", Tabela);
                
                // The using block disposes the command's connection when it exits, so every row
                // must be read inside it.
                using (SqlConnection conn = cmd.Connection)
                {
                    SqlDataReader rd = Common.QueryDataReader(cmd);
                    while (rd.Read())
                    {
                        // The constructor reads the reader's current row, so it only runs after
                        // Read has returned true.
                        _Lista.Add(new Campos(rd));
                    }
                }
                Common.QueryEnd(cmd);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
            // If the procedure returns no rows, the list comes back empty rather than null.
            return _Lista;
        }
        
    }
}
