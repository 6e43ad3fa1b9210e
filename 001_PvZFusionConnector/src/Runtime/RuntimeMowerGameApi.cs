/*
 * Adapts a live Il2Cpp Board to IMowerGameApi, so the executor works with rows, mower snapshots
 * and restore calls through the interface. The row count comes from the board's road data.
 * RestoreRow places a mower through the CreateMower singleton and then reads the board again to
 * confirm that the mower is there.
 */
using Il2Cpp;

namespace PvZFusionConnector.Runtime
{
    public sealed class RuntimeMowerGameApi(Board board) : IMowerGameApi
    {
        public int RowCount
        {
            get
            {
                var drivable = board.roadType;
                // Taking the smaller of rowNum and the roadType length keeps roadType[row] in
                // RestoreRow within bounds; a missing roadType means no rows are supported.
                return drivable is null ? 0 : Math.Min(board.rowNum, drivable.Length);
            }
        }

        public bool IsRowSupported(int row)
        {
            return row >= 0 && row < RowCount;
        }

        public IReadOnlyList<IMowerObject> SnapshotMowers()
        {
            var mowers = new List<IMowerObject>();
            var collection = board.mowerArray;
            if (collection is null)
            {
                return mowers;
            }

            // Null entries are skipped. Each wrapper reads its mower live, so its properties show
            // the current state rather than the state at snapshot time.
            for (var index = 0; index < collection.Count; index++)
            {
                var mower = collection[index];
                if (mower is not null)
                {
                    mowers.Add(new RuntimeMowerObject(mower));
                }
            }

            return mowers;
        }

        public bool RestoreRow(int row)
        {
            if (!IsRowSupported(row))
            {
                return false;
            }

            var creator = CreateMower.Instance;
            if (creator is null)
            {
                return false;
            }

            creator.SetMowerOnRoad(board.roadType![row], row);
            // Success means some active, unstarted mower is on that row afterwards, which may also
            // be one that was already there.
            return SnapshotMowers()
                .Any(mower => mower.IsActive && !mower.Started && mower.Row == row);
        }

        private sealed class RuntimeMowerObject(Mower mower) : IMowerObject
        {
            public int Row => mower.theMowerRow;
            public bool Started => mower.started;
            /// <summary>
            /// A mower counts as active only while its GameObject exists and is active in the
            /// hierarchy.
            /// </summary>
            public bool IsActive => mower.gameObject is not null
                && mower.gameObject.activeInHierarchy;

            public void Remove()
            {
                mower.Die();
            }
        }
    }
}
