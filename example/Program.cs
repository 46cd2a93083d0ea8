/*
 * Creates two sites through SiteSpot on the database named by the first argument, looks one up by
 * name and lists sites by state and by city. It then passes the ids Create returned to Update and
 * Delete, printing each result as it goes.
 */
using System;
using System.Data;
using Lannovia.Gartetec.Site.Data;

namespace Lannovia.Gartetec.Site.Example{
	///<summary>Uses each call of SiteSpot once and prints what it returns.</summary>
	public static class Program{
		///<param name="args">The connection string.</param>
		public static void Main(string[] args){
			// With no arguments, args[0] throws IndexOutOfRangeException before anything reaches
			// the database.
			SiteSpot spot = new SiteSpot(args[0]);
			int harbour = spot.Create("ann", DateTime.Now, 0, "shop", "Harbour Books", "books", "1 Quay St", 2, 5, 1, "Maine", "Portland");
			int hill = spot.Create("ann", DateTime.Now, 0, "cafe", "Hill Cafe", "coffee", "9 High St", 1, 3, 1, "Maine", "Bangor");
			Console.WriteLine("Create: " + harbour + ", " + hill);
			Console.WriteLine("GetSiteIdByName(Hill Cafe): " + spot.GetSiteIdByName("Hill Cafe"));
			foreach(DataRow site in spot.RetrieveByState("Maine").Rows)
				Console.WriteLine("RetrieveByState(Maine): " + site["siteName"]);
			foreach(DataRow site in spot.RetrieveByCity("Bangor").Rows)
				Console.WriteLine("RetrieveByCity(Bangor): " + site["siteName"]);
			Console.WriteLine("Update(" + hill + "): " + spot.Update(hill, "ann", DateTime.Now, 10, "cafe", "Hill Cafe", "cake", "9 High St", 2, 4, 1, "Maine", "Bangor"));
			Console.WriteLine("Delete(" + harbour + "): " + spot.Delete(harbour));
		}
	}
}
