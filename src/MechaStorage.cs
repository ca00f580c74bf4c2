/*
 * Moves items between the mech's storages and the extra store. Fighters are drained from the
 * hangar as far as the store has room, then the warper slot is filled from the store. Each method
 * locks the storage while editing grids and resets its flags and sends a change notice only when
 * something moved.
 */
using System;
namespace lordaTix {
  internal static class MechaStorage {
    internal static void Transfer(Mecha mecha, Inventory inventory) { if (mecha==null) return; CollectHangar(mecha.fighterStorage,inventory); FillWarper(mecha.warpStorage,inventory); }
    internal static long CollectHangar(StorageComponent storage, Inventory inventory) {
      if(storage?.grids==null) return 0L; long collected=0L;
      // Inc points for the moved part come from Rules.SplitInc. An emptied grid reverts to its
      // filter item and clears its stack size only when it has no filter.
      lock(storage){ for(int i=0;i<storage.size && i<storage.grids.Length;i++) { var g=storage.grids[i]; var item=LDB.items.Select(g.itemId); if(g.count<=0||item==null||!item.isFighter) continue; int toMove=(int)Math.Min(g.count,inventory.Room(g.itemId)); if(toMove<=0) continue; int id=g.itemId; g.inc-=Rules.SplitInc(g.count,Math.Max(0,g.inc),toMove); g.count-=toMove; if(g.count==0){g.itemId=g.filter;g.inc=0;if(g.filter==0)g.stackSize=0;} storage.grids[i]=g; inventory.Add(id,toMove); collected+=toMove; } }
      if(collected>0){storage.ResetOptimizationFlags();storage.NotifyStorageChange();}return collected;
    }
    internal static int FillWarper(StorageComponent storage, Inventory inventory) {
      if(storage==null||storage.size<=0||storage.grids==null||storage.grids.Length==0||LDB.items.Select(1210)==null) return 0;
      StorageComponent.GRID grid;
      // The cap is the smallest of 20, the proto stack and any grid stack size; for example, with
      // a cap of 20 and 7 present, need is 13, and the callback adds whatever the store hands over
      // to slot 0.
      lock(storage){ grid=storage.grids[0]; if(grid.count<0||(grid.count>0&&grid.itemId!=1210)||(grid.filter>0&&grid.filter!=1210)) return 0; int maxStack=Math.Min(20,LDB.items.Select(1210).StackSize); if(grid.stackSize>0) maxStack=Math.Min(maxStack,grid.stackSize); int need=Math.Max(0,maxStack-grid.count); int moved=inventory.Withdraw(1210,need,delegate(int count){grid.itemId=1210;grid.count+=count;if(grid.stackSize<=0)grid.stackSize=LDB.items.Select(1210).StackSize;storage.grids[0]=grid;return count;});if(moved>0){storage.ResetOptimizationFlags();storage.NotifyStorageChange();}return moved; }
    }
  }
}
