// Stand-in for the DotNetLib tree list control, which no package registry serves: a TreeView
// whose nodes are the items, each node showing its subitems' texts and holding its child rows.
// Only the members that the program calls are here.
using System.Collections;
using System.Windows.Forms;

namespace DotNetLib.Windows.Forms
{
	public class ContainerListView : TreeView
	{
		public ContainerListViewItemCollection Items;

		public ContainerListView()
		{
			Items = new ContainerListViewItemCollection(Nodes);
		}
	}

	public class ContainerListViewItem : TreeNode
	{
		public ContainerListViewItemCollection Items;
		public ContainerListViewSubItemCollection SubItems;

		public ContainerListViewItem(string text) : base(text)
		{
			Items = new ContainerListViewItemCollection(Nodes);
			SubItems = new ContainerListViewSubItemCollection(this);
		}
	}

	public class ContainerListViewItemCollection
	{
		private TreeNodeCollection nodes;

		public ContainerListViewItemCollection(TreeNodeCollection nodes)
		{
			this.nodes = nodes;
		}

		public ContainerListViewItem Add(string text)
		{
			ContainerListViewItem item = new ContainerListViewItem(text);
			nodes.Add(item);
			return item;
		}
	}

	public class ContainerListViewSubItemCollection
	{
		private ArrayList subItems = new ArrayList();
		private ContainerListViewItem owner;

		public ContainerListViewSubItemCollection(ContainerListViewItem owner)
		{
			this.owner = owner;
		}

		// A subitem is made on first use, so an item has as many columns as it is given.
		public ContainerListViewSubItem this[int index]
		{
			get
			{
				while(subItems.Count <= index)
					subItems.Add(new ContainerListViewSubItem(this));
				return (ContainerListViewSubItem)subItems[index];
			}
		}

		// The node shows the non-empty subitems, in column order, on one line.
		internal void Show()
		{
			string text = "";
			foreach(ContainerListViewSubItem subItem in subItems)
				if(subItem.Text != "")
					text = text + (text == "" ? "" : " | ") + subItem.Text;
			owner.Text = text.Replace("\n", " ");
		}
	}

	public class ContainerListViewSubItem
	{
		private ContainerListViewSubItemCollection owner;
		private string text = "";

		public ContainerListViewSubItem(ContainerListViewSubItemCollection owner)
		{
			this.owner = owner;
		}

		public string Text
		{
			get { return text; }
			set
			{
				text = value == null ? "" : value;
				owner.Show();
			}
		}
	}
}
