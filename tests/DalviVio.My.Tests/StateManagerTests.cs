/*
 * Checks that StateManager, when built with false and a StateBag, stores and removes values
 * directly in that bag, and that it throws ArgumentException when given a collection kind it does
 * not accept.
 */
using System;
using System.Web.UI;
using DalviVio.My.Web.UI.WebForms;
using Xunit;

namespace DalviVio.My.Tests
{
    public class StateManagerTests
    {
        [Fact]
        public void ValuesAreStoredInTheStateBag()
        {
            var bag = new StateBag();
            var state = new StateManager(false, bag);

            state["A"] = 1;
            state.Add("WFGEN_X", "x");
            state.Add("WFGEN_Y", "y");
            state.Add("B", "b");
            state.Remove("B");
            state.RemoveAllKeysStartingWith("WFGEN_");

            Assert.Equal(1, bag["A"]);
            Assert.Equal(1, state["A"]);
            // A count of one shows that Remove and the prefix removal both took their keys out of
            // the bag itself, leaving only "A".
            Assert.Equal(1, bag.Count);
        }

        [Fact]
        public void CollectionOfTheWrongKindIsRefused()
        {
            Assert.Throws<ArgumentException>(() => new StateManager(false, new object()));
            // The flag decides which collection is accepted: false with a StateBag works, but true
            // with one throws.
            Assert.Throws<ArgumentException>(() => new StateManager(true, new StateBag()));
        }
    }
}
