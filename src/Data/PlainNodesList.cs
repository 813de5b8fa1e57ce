/*
 * Keeps an observable list of map nodes that is rebuilt from the map's filtered result set each
 * time Refresh runs; setting Filter alone leaves Items unchanged.
 */
#region Using

using System.Collections.ObjectModel;
using Welralix.Cayra.Model;

#endregion Using

namespace Welralix.Cayra.Data
{
	public class PlainNodesList : IFilteredNodeList
	{
		#region Constructors

		public PlainNodesList(Map map)
		{
			this.map = map;
		}

		#endregion Constructors

		#region IFilteredNodeList Members

		public ObservableCollection<MapData.NodesRow> Items
		{
			get { return items; }
		}

		public Filter Filter
		{
			get { return filter; }
			set { filter = value; }
		}

		public void Refresh()
		{
			// Clearing first makes each refresh replace the contents instead of appending, so
			// Items shows only the current result set.
			items.Clear();

			foreach (MapData.NodesRow node in map.GetResultSetByFilter(filter).Nodes)
			{
				items.Add(node);
			}
		}

		#endregion IFilteredNodeList Members

		#region Fields

		private readonly Map map;
		private ObservableCollection<MapData.NodesRow> items = new ObservableCollection<MapData.NodesRow>();
		/// <summary>
		/// Default filter built from the map's system space ids, used until a caller assigns
		/// Filter.
		/// </summary>
		private Filter filter = Filter.GetSpaceFilter(new FilterItem(Map.SystemSpacesIds, false));

		#endregion Fields
	}
}
