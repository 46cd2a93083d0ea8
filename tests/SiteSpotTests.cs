using System;
using System.Data;
using Lannovia.Gartetec.Site.Data;
using Lannovia.Gartetec.Stubs;
using Xunit;

namespace Lannovia.Gartetec.Site.Tests{
	///<summary>SiteSpot's calls against the SQL Server stand-in, each test with its own names, states and cities.</summary>
	public class SiteSpotTests{
		/// <summary>
		/// Because this field is static, the stub starts once, on a port the system picks, and its
		/// sites outlast each test; any user and password are accepted.
		/// </summary>
		static readonly SiteSpot spot = new SiteSpot("Data Source=127.0.0.1," + SqlServerStub.Start(0) + ";User ID=sa;Password=any");

		/// <summary>
		/// Owner and date are fixed, so two calls with the same site name count as a duplicate in
		/// the stub, which checks owner and name together.
		/// </summary>
		static int Create(string siteName, string siteState, string siteCity){
			return spot.Create("ann", new DateTime(2026, 1, 2), 0, "shop", siteName, "", "1 Main St", 2, 5, 1, siteState, siteCity);
		}

		[Fact]
		public void CreateGivesAnIdThatRetrieveReadsBack(){
			int siteId = Create("Create", "CreateState", "CreateCity");
			DataRow site = spot.Retrieve(siteId);
			Assert.Equal("Create", site["siteName"]);
			Assert.Equal(2, site["siteLevel"]);
			Assert.Equal(new DateTime(2026, 1, 2), site["dateCreate"]);
		}

		[Fact]
		public void GetSiteIdByNameFindsTheSite(){
			int siteId = Create("ByName", "ByNameState", "ByNameCity");
			Assert.Equal(siteId, spot.GetSiteIdByName("ByName"));
		}

		[Fact]
		public void RetrieveByStateListsItsSites(){
			Create("State", "ListedState", "StateCity");
			Assert.Equal("State", spot.RetrieveByState("ListedState").Rows[0]["siteName"]);
		}

		[Fact]
		public void RetrieveByCityListsItsSites(){
			Create("City", "CityState", "ListedCity");
			Assert.Equal("City", spot.RetrieveByCity("ListedCity").Rows[0]["siteName"]);
		}

		[Fact]
		public void UpdateOverwritesTheSite(){
			int siteId = Create("Update", "UpdateState", "UpdateCity");
			Assert.True(spot.Update(siteId, "bob", new DateTime(2026, 3, 4), 7, "shop", "Updated", new string('d', 256), "2 Side St", 3, 6, 0, "UpdateState", "UpdateCity"));
			DataRow site = spot.Retrieve(siteId);
			Assert.Equal("Updated", site["siteName"]);
			Assert.Equal(3, site["siteLevel"]);
			Assert.Equal(new string('d', 256), site["description"]);
		}

		[Fact]
		public void DeleteRemovesTheSite(){
			int siteId = Create("Delete", "DeleteState", "DeleteCity");
			Assert.True(spot.Delete(siteId));
			Assert.Empty(spot.RetrieveByCity("DeleteCity").Rows);
		}

		[Fact]
		public void DuplicateCreateGivesMinus101AndAddsNothing(){
			Create("Twice", "TwiceState", "TwiceCity");
			Assert.Equal(-101, Create("Twice", "TwiceState", "TwiceCity"));
			Assert.Single(spot.RetrieveByState("TwiceState").Rows);
		}

		[Fact]
		public void MissingSitesGiveFalseEmptyTablesOrThrow(){
			// The stub numbers sites from 1, so 99999 names no site here.
			Assert.False(spot.Update(99999, "bob", DateTime.Now, 0, "shop", "Nowhere", "", "", 0, 0, 0, "NoState", "NoCity"));
			Assert.False(spot.Delete(99999));
			Assert.Empty(spot.RetrieveByState("NoState").Rows);
			Assert.Empty(spot.RetrieveByCity("NoCity").Rows);
			// The two lookups report a missing site differently: GetSiteIdByName throws an
			// InvalidOperationException or a subclass of it, and Retrieve throws an
			// IndexOutOfRangeException.
			Assert.ThrowsAny<InvalidOperationException>(() => spot.GetSiteIdByName("Nowhere"));
			Assert.Throws<IndexOutOfRangeException>(() => spot.Retrieve(99999));
		}
	}
}
