/*
 * Tests the generic TreeNode behind the editor's step tree, the SortableBindingList behind its
 * step grid, and the JSON a saved tree turns into. Each test builds a small tree with Add. Add
 * returns the new child, so chained calls nest one level deeper each time. The last test
 * serializes with the settings that ShellViewModel.SaveModel uses, then reads the result back as
 * dynamic data, checking that the Children and Node.Title path still holds every step in tree
 * order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Xunit;

namespace CRMDemoMonkey.Tests
{
    /// <summary>
    /// The editor's tree of steps and its step grid.
    /// </summary>
    public class ModelTests
    {
        [Theory]
        [InlineData("root", "root,a,b")]
        [InlineData("a", "root,a,a1,a2")]
        [InlineData("a1", "root,a,a1")]
        public void FlatList_GivesTheParentsTheNodeAndItsChildren(string selected, string expected)
        {
            var root = new TreeNode<string>("root");
            var a = root.Add("a");
            // The array is only used to look up the selected node. Root's children are a then b,
            // and a's children are a1 and a2.
            var nodes = new[] { root, a, a.Add("a1"), a.Add("a2"), root.Add("b") };

            // Single throws unless exactly one node matches, which holds because every value is
            // unique. For "a" the expected list is root (the parent), then a, then a1 and a2; the
            // sibling b is left out.
            var flatList = TreeNode<string>.FlatList(nodes.Single(n => n.Node == selected));

            Assert.Equal(expected, string.Join(",", flatList.Select(n => n.Node)));
        }

        [Theory]
        [InlineData("a", true, "b")]
        [InlineData("x", false, "a,b")]
        public void Remove_TakesOutTheChildThatHoldsTheValue(string value, bool removed, string left)
        {
            var root = new TreeNode<string>("root");
            // The chained Add puts a1 under a rather than under root, so root holds only a and b.
            root.Add("a").Add("a1");
            root.Add("b");

            // "x" matches no child, so the theory expects false and both children still in place.
            // Removing "a" leaves only b.
            Assert.Equal(removed, root.Remove(value));
            Assert.Equal(left, string.Join(",", root.Children.Select(n => n.Node)));
        }

        [Theory]
        [InlineData(ListSortDirection.Ascending, "Account,Contact,Lead")]
        [InlineData(ListSortDirection.Descending, "Lead,Contact,Account")]
        public void SortableBindingList_SortsWhenTheGridAsks(ListSortDirection direction, string expected)
        {
            var list = new SortableBindingList<TreeNode<string>>();
            // The titles are added out of order so that either sort direction visibly moves them.
            foreach (var title in new[] { "Contact", "Lead", "Account" })
            {
                list.Add(new TreeNode<string>(title));
            }
            var reset = false;
            // The flag keeps only the type of the latest event, so the later assertion needs the
            // last notification raised by ApplySort to be a Reset.
            list.ListChanged += (sender, e) => reset = e.ListChangedType == ListChangedType.Reset;

            IBindingList grid = list;
            Assert.True(grid.SupportsSorting);
            // The grid sorts through a PropertyDescriptor, here the Node property, so the string
            // values themselves decide the order.
            grid.ApplySort(TypeDescriptor.GetProperties(typeof(TreeNode<string>))["Node"], direction);

            Assert.Equal(expected, string.Join(",", list.Select(n => n.Node)));
            Assert.True(reset && grid.IsSorted);
            Assert.Equal(direction, grid.SortDirection);
        }
        /// <summary>
        /// Stands in for a step payload with only the Title that the loading code reads.
        /// </summary>
        public class Step
        {
            public string Title { get; set; }
        }

        [Fact]
        public void Tree_SavedWithSaveModelsSettings_ReadsBackAsLoadModelReadsIt()
        {
            var root = new TreeNode<Step>(new Step { Title = "Start" });
            root.Add(new Step { Title = "Account" }).Add(new Step { Title = "Contact" });
            root.Add(new Step { Title = "Lead" });

            // ShellViewModel.SaveModel's settings, then LoadModel's ExpandoObject reading of Children and Node.Title
            var json = JsonConvert.SerializeObject(root, Formatting.Indented, new JsonSerializerSettings
            {
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                TypeNameHandling = TypeNameHandling.Objects
            });
            // ExpandoObjectConverter turns nested objects into ExpandoObjects and arrays into
            // lists, so the dynamic member reads below work.
            dynamic dynJson = JsonConvert.DeserializeObject<ExpandoObject>(json, new ExpandoObjectConverter());

            var titles = new List<string>();
            // This reads two levels, root's children and then their children. That gives Account,
            // its child Contact, then Lead.
            foreach (dynamic item in dynJson.Children)
            {
                titles.Add(item.Node.Title as string);
                foreach (dynamic child in item.Children)
                {
                    titles.Add(child.Node.Title as string);
                }
            }
            Assert.Equal("Account,Contact,Lead", string.Join(",", titles));
        }
    }
}
