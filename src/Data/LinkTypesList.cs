/*
 * Holds two observable lists of link-type nodes from the map: Refresh empties both, queries the
 * map with a space filter for link types, and refills them.
 */
using System;
using System.Windows;
using System.Collections.ObjectModel;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;
namespace Welralix.Cayra.Data
{
	internal class LinkTypesList : INodeList
	{
		private readonly Map map;
		private ObservableCollection<NodesRow> items = new ObservableCollection<NodesRow>();
		public ObservableCollection<NodesRow> Items { get { return items; } }
		private ObservableCollection<String> names = new ObservableCollection<string>();
		public ObservableCollection<String> Names { get { return names; } }
		public LinkTypesList(Map map){ this.map = map; }
		public void Refresh(){
			items.Clear();
			names.Clear();
			Filter f = Filter.GetSpaceFilter(new FilterItem("$LINK_TYPE"));
			// One loop fills both, so after Refresh Names[i] is Items[i].Name.
			foreach(NodesRow n in map.GetResultSetByFilter(f).Nodes){
				items.Add(n);
				names.Add(n.Name);
			}
		}
	}
}
