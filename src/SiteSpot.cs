/*
 * Data access for site records through stored procedures: creating a site, looking up its id by
 * name, fetching details by id, state or city, updating and deleting. Each method builds a
 * SqlParameter array whose names and types must match the procedure it calls, then hands it to one
 * of three inherited RunProcedure overloads. The ref-count overload is used for writes, the reader
 * overload for the id lookup, and the DataSet overload, with table name "Site", for the detail
 * queries. The only shared state is the connection string given to the base class.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Lannovia.Gartetec.Core.Data;

namespace Lannovia.Gartetec.Site.Data{
	///<summary>Data access for sites.</summary>
	public class SiteSpot: DbObject{
		///<summary>Constructor</summary>
		///<param name="newConnectionString">Values to set the connection string.</param>
		public SiteSpot(string newConnectionString): base(newConnectionString){}
		
		/// <summary>
		/// Returns the new site id, or -101 when the insert collides with an existing unique key;
		/// any other SQL error is rethrown wrapped, with the original as the inner exception.
		/// </summary>
		public int Create(string owner, DateTime dateCreate, int viewCount, string siteType, string siteName, string description, string siteAddress, int siteLevel, int siteMark, int siteStatus, string siteState, string siteCity){
			int rowAffected = 0;
			// Twelve input values plus one output slot for the generated id, so the array size
			// must grow with any new column.
			SqlParameter[] arrParams = new SqlParameter[13];
			arrParams[0] = new SqlParameter("@owner", SqlDbType.VarChar, 255);
			arrParams[1] = new SqlParameter("@dateCreate", SqlDbType.DateTime);
			arrParams[2] = new SqlParameter("@viewCount", SqlDbType.Int);
			arrParams[3] = new SqlParameter("@siteType", SqlDbType.VarChar, 255);
			arrParams[4] = new SqlParameter("@siteName", SqlDbType.VarChar, 255);
			arrParams[5] = new SqlParameter("@description", SqlDbType.VarChar, 400);
			arrParams[6] = new SqlParameter("@siteAddress", SqlDbType.VarChar, 255);
			arrParams[7] = new SqlParameter("@siteLevel", SqlDbType.Int);
			arrParams[8] = new SqlParameter("@siteMark", SqlDbType.Int);
			arrParams[9] = new SqlParameter("@siteStatus", SqlDbType.Int);
			arrParams[10] = new SqlParameter("@siteState", SqlDbType.VarChar, 255);
			arrParams[11] = new SqlParameter("@siteCity", SqlDbType.VarChar, 255);
			arrParams[12] = new SqlParameter("@siteId", SqlDbType.Int);
			

			arrParams[0].Value = owner;
			arrParams[1].Value = dateCreate;
			arrParams[2].Value = viewCount;
			arrParams[3].Value = siteType;
			arrParams[4].Value = siteName;
			arrParams[5].Value = description;
			arrParams[6].Value = siteAddress;
			arrParams[7].Value = siteLevel;
			arrParams[8].Value = siteMark;
			arrParams[9].Value = siteStatus;
			arrParams[10].Value = siteState;
			arrParams[11].Value = siteCity;
			// No value is set here because the procedure writes the new id into this parameter.
			arrParams[12].Direction = ParameterDirection.Output;

			// Execute the query
			try {
                base.RunProcedure("sp_Site_CreateSpot", arrParams, ref rowAffected);
            } catch (SqlException ex) {
				// SQL Server error 2601 is a duplicate key in a unique index, which becomes the
				// -101 result instead of an exception.
				if (2601 == ex.Number)
					return -101; // this is a duplicate
				else
					throw new Exception("An error occured while executing the " +
                                               "sp_Site_CreateSpot stored procedure", ex);
            }

			// Read only after the call returns, when the output value has been filled in.
			return (int)arrParams[12].Value;
		}

		/// <summary>
		/// Takes the first column of the first row the procedure returns; the return value of Read
		/// is not checked, so a name with no match makes GetValue throw.
		/// </summary>
		public int GetSiteIdByName(string siteName){
			SqlParameter[] arrParams = new SqlParameter[1];
			arrParams[0] = new SqlParameter("@siteName", SqlDbType.VarChar, 255);
			arrParams[0].Value = siteName;

			using(SqlDataReader dr = base.RunProcedure("sp_Site_GetIdByName", arrParams)){
				dr.Read();
				return (int)dr.GetValue(0);
			}
		}

		/// <summary>
		/// Returns the first row of the first table; an id with no match throws from Rows[0] rather
		/// than returning null.
		/// </summary>
		public DataRow Retrieve(int siteId){
			SqlParameter[] arrParams = new SqlParameter[1];
			arrParams[0] = new SqlParameter("@siteId", SqlDbType.Int);
			arrParams[0].Value = siteId;

			using(DataSet ds = RunProcedure("sp_Site_GetSiteDetailById", arrParams, "Site")){
				return ds.Tables[0].Rows[0];
			}
		}

		/// <summary>
		/// Returns the whole first table, which may be empty when no site has that state.
		/// </summary>
		public DataTable RetrieveByState(string siteState){
			SqlParameter[] arrParams = new SqlParameter[1];
			arrParams[0] = new SqlParameter("@siteState", SqlDbType.VarChar, 255);
			arrParams[0].Value = siteState;

			using (DataSet ds = RunProcedure("sp_Site_GetSiteDetailByState", arrParams, "Site")){
				return ds.Tables[0];
			}
		}

		/// <summary>
		/// Same shape as RetrieveByState, but filtered on city through its own procedure.
		/// </summary>
		public DataTable RetrieveByCity(string siteCity){
			SqlParameter[] arrParams = new SqlParameter[1];
			arrParams[0] = new SqlParameter("@siteCity", SqlDbType.VarChar, 255);
			arrParams[0].Value = siteCity;

			using (DataSet ds = RunProcedure("sp_Site_GetSiteDetailByCity", arrParams, "Site")){
				return ds.Tables[0];
			}
		}
		
		/// <summary>
		/// Takes the same twelve fields as Create plus the id, and reports success only when
		/// exactly one row changed; zero rows, as for an unknown id, returns false.
		/// </summary>
		public bool Update(int siteId, string owner, DateTime dateCreate, int viewCount, string siteType, string siteName, string description, string siteAddress, int siteLevel, int siteMark, int siteStatus, string siteState, string siteCity){
			int rowAffected = -1;
			SqlParameter[] arrParams = new SqlParameter[13];
			arrParams[0] = new SqlParameter("@owner", SqlDbType.VarChar, 255);
			arrParams[1] = new SqlParameter("@dateCreate", SqlDbType.DateTime);
			arrParams[2] = new SqlParameter("@viewCount", SqlDbType.Int);
			arrParams[3] = new SqlParameter("@siteType", SqlDbType.VarChar, 255);
			arrParams[4] = new SqlParameter("@siteName", SqlDbType.VarChar, 255);
			arrParams[5] = new SqlParameter("@description", SqlDbType.VarChar, 400);
			arrParams[6] = new SqlParameter("@siteAddress", SqlDbType.VarChar, 255);
			arrParams[7] = new SqlParameter("@siteLevel", SqlDbType.Int);
			arrParams[8] = new SqlParameter("@siteMark", SqlDbType.Int);
			arrParams[9] = new SqlParameter("@siteStatus", SqlDbType.Int);
			arrParams[10] = new SqlParameter("@siteState", SqlDbType.VarChar, 255);
			arrParams[11] = new SqlParameter("@siteCity", SqlDbType.VarChar, 255);
			arrParams[12] = new SqlParameter("@siteId", SqlDbType.Int);

			arrParams[0].Value = owner;
			arrParams[1].Value = dateCreate;
			arrParams[2].Value = viewCount;
			arrParams[3].Value = siteType;
			arrParams[4].Value = siteName;
			arrParams[5].Value = description;
			arrParams[6].Value = siteAddress;
			arrParams[7].Value = siteLevel;
			arrParams[8].Value = siteMark;
			arrParams[9].Value = siteStatus;
			arrParams[10].Value = siteState;
			arrParams[11].Value = siteCity;
			// Unlike Create, @siteId is an input here and selects the row to change.
			arrParams[12].Value = siteId;
			

			// Execute stored procedures
			base.RunProcedure("sp_Site_Update", arrParams, ref rowAffected);

			// Success if row affected
			return (1==rowAffected);
		}

		/// <summary>
		/// Reports success only when exactly one row is removed, so an unknown id yields false. The
		/// comparison uses the value RunProcedure returns, which replaces whatever it wrote through
		/// the ref argument.
		/// </summary>
		public bool Delete(int siteId){
			SqlParameter[] arrParams = new SqlParameter[1];
			arrParams[0] = new SqlParameter("@siteId", SqlDbType.Int);
			arrParams[0].Value = siteId;

			// Declare Returning value
			int rowAffected = -1;

			// Execute the stored procedures and get the return value
			rowAffected = base.RunProcedure("sp_Site_Delete", arrParams, ref rowAffected);
			
			// Success if exactly one row affected, otherwise error
			return (1==rowAffected);
		}
	}
}
