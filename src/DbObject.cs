using System.Data;
using System.Data.SqlClient;

namespace Lannovia.Gartetec.Core.Data{
	///<summary>Base class of the data access classes: runs stored procedures on SQL Server.</summary>
	public abstract class DbObject{
		///<summary>The connection string that each call opens its own connection with.</summary>
		protected string connectionString;

		///<summary>Constructor</summary>
		///<param name="newConnectionString">Values to set the connection string.</param>
		public DbObject(string newConnectionString){
			connectionString = newConnectionString;
		}

		///<summary>Makes the command that runs a stored procedure with these parameters.</summary>
		private SqlCommand BuildCommand(SqlConnection connection, string storedProcName, SqlParameter[] parameters){
			SqlCommand command = new SqlCommand(storedProcName, connection);
			command.CommandType = CommandType.StoredProcedure;
			command.Parameters.AddRange(parameters);
			return command;
		}

		///<summary>Runs a stored procedure; sets and returns the number of rows it affected.</summary>
		protected int RunProcedure(string storedProcName, SqlParameter[] parameters, ref int rowsAffected){
			using(SqlConnection connection = new SqlConnection(connectionString)){
				connection.Open();
				rowsAffected = BuildCommand(connection, storedProcName, parameters).ExecuteNonQuery();
				return rowsAffected;
			}
		}

		///<summary>Runs a stored procedure; the connection closes when the caller disposes the reader.</summary>
		protected SqlDataReader RunProcedure(string storedProcName, SqlParameter[] parameters){
			SqlConnection connection = new SqlConnection(connectionString);
			connection.Open();
			return BuildCommand(connection, storedProcName, parameters).ExecuteReader(CommandBehavior.CloseConnection);
		}

		///<summary>Runs a stored procedure; returns its rows in a DataSet under that table name.</summary>
		protected DataSet RunProcedure(string storedProcName, SqlParameter[] parameters, string tableName){
			using(SqlConnection connection = new SqlConnection(connectionString)){
				DataSet dataSet = new DataSet();
				new SqlDataAdapter(BuildCommand(connection, storedProcName, parameters)).Fill(dataSet, tableName);
				return dataSet;
			}
		}
	}
}
