/*
 * Models a line between two points that is split into fixed 1000-unit blocks, and records which
 * train holds each block. Trains report their progress through UpdateTrainPosition, which moves
 * the train's marks to the blocks under its head and tail. ShallStop reads the same record so a
 * following train can halt before an occupied block. CanEnter admits a train only into a free end
 * block and only in the current traffic direction. AfterReceiveTrain sets that direction and calls
 * the crash game-over when the entry block is taken, and AfterReleaseTrain frees the block the
 * train leaves through.
 */
using Game.Board;
using Game.Train;
using System.Collections.Generic;
using System.Linq;

namespace Game.Railroad
{
	public class AutoBlock : Connection
	{
		/// <summary>
		/// Every block has this length, so position p lies in block p / 1000, truncated.
		/// </summary>
		private const float BlockLength = 1000f;

		public BoardAutoBlock BoardAutoBlock;
		public override BoardConnection BoardConnection => BoardAutoBlock;
		public int BlocksCount { get; private set; }
		/// <summary>
		/// Direction of the trains now on the line; IsApplicableDirection reads it only while
		/// Trains is non-empty.
		/// </summary>
		private Direction trafficDirection = Direction.StartToEnd;

		public override float Length => BlockLength * BlocksCount;
		/// <summary>
		/// A fixed 200 km/h divided by 3.6 to match the base unit; it overrides the base tier, so
		/// MaxSpeedIdx upgrades do not change it.
		/// </summary>
		public override float MaxSpeed => 200 / 3.6f;
		/// <summary>
		/// Maps block index to the occupying train, or null when the block is free. After
		/// InitAutoBlock every index from 0 to BlocksCount - 1 is present, so lookups find their
		/// key.
		/// </summary>
		public Dictionary<int, Train.Train> TrainInBlock { get; private set; }

		public void InitAutoBlock(BoardAutoBlock boardAutoBlock, int blocksCount)
		{
			TrainInBlock = new Dictionary<int, Train.Train>();
			for (var i = 0; i < blocksCount; i++)
			{
				TrainInBlock.Add(i, null);
			}
			BoardAutoBlock = boardAutoBlock;
			BlocksCount = blocksCount;
			// Links the board object back to this block so each refers to the other; a null board
			// skips the link.
			if (boardAutoBlock != null)
			{
				boardAutoBlock.AutoBlock = this;
			}
		}

		public override Board.Highlightable GetBoardNode() {
			return BoardAutoBlock;
		}

		public void UpdateTrainPosition(Train.Train train)
		{
			var leadingBlockIndex = GetBlockIndex(train.HeadPosition, train.Direction);
			// The tail position is head minus train length, clamped to 0 so its block index stays
			// in range.
			var distanceToTail = train.HeadPosition - train.Length;
			if (distanceToTail < 0)
			{
				distanceToTail = 0;
			}

			var trailingBlockIndex = GetBlockIndex(distanceToTail, train.Direction);
			// Frees every block that still names this train before re-marking, so the blocks it
			// has left become empty. Only the head and tail blocks are marked afterwards: on an
			// East run, head 2500 and length 800 give tail 1700 and mark blocks 2 and 1.
			TrainInBlock.Where(pair => pair.Value == train).Select(pair => pair.Key).ToList()
				.ForEach(i => { TrainInBlock[i] = null; });

			TrainInBlock[leadingBlockIndex] = train;
			TrainInBlock[trailingBlockIndex] = train;

			GetBoardNode().Refresh();
		}

		private int GetBlockIndex(float position, RailroadDirection trainDirection)
		{
			// Truncates to the block number and clamps past-the-end positions to the last block.
			// For West trains the index is mirrored: with 3 blocks, position 2500 gives 2 and then
			// 3 - 1 - 2 = 0.
			var blockIndex = (int)(position / BlockLength);
			if (blockIndex >= BlocksCount)
			{
				blockIndex = BlocksCount - 1;
			}
			if (trainDirection == RailroadDirection.West)
			{
				blockIndex = BlocksCount - 1 - blockIndex;
			}
			return blockIndex;
		}

		public override bool CanEnter(Node from)
		{
			if (AllocationState == State.Allocated || !Active)
			{
				return false;
			}
			// Entry from EndPoints[1] needs end-to-start traffic to be allowed and the last block
			// to be free; entry from EndPoints[0] needs the same with start-to-end traffic and
			// block 0.
			if (from == EndPoints[1] && IsApplicableDirection(Direction.EndToStart)
				&& TrainInBlock[BlocksCount - 1] == null)
			{
				return true;
			}

			return from == EndPoints[0] && IsApplicableDirection(Direction.StartToEnd)
				&& TrainInBlock[0] == null;
		}

		protected override void AfterReceiveTrain(Train.Train train)
		{
			base.AfterReceiveTrain(train);
			var direction = train.OccupiedNodes.Contains(EndPoints[0]) ? Direction.StartToEnd : Direction.EndToStart;
			// An eastbound train enters at block 0 and a westbound one at the last block. If that
			// block already holds a train, the game-over crash is raised with both reporting
			// numbers.
			if (train.Direction == RailroadDirection.East && TrainInBlock[0] != null)
			{
				GameController.Current.TrainCrashGameOver(train.Schedule.ReportingNumber, TrainInBlock[0].Schedule.ReportingNumber);
			}
			else if (train.Direction == RailroadDirection.West && TrainInBlock[BlocksCount - 1] != null)
			{
				GameController.Current.TrainCrashGameOver(train.Schedule.ReportingNumber, TrainInBlock[BlocksCount - 1].Schedule.ReportingNumber);
			}
			trafficDirection = direction;
		}

		protected override void AfterReleaseTrain(Train.Train train)
		{
			base.AfterReleaseTrain(train);
			// An eastbound train leaves through the last block and a westbound one through block
			// 0, so only that exit block is freed here.
			if (train.Direction == RailroadDirection.East)
			{
				TrainInBlock[BlocksCount - 1] = null;
			} else
			{
				TrainInBlock[0] = null;
			}
			GetBoardNode().Refresh();
		}

		private bool IsApplicableDirection(Direction direction)
		{
			// With no trains on the line either direction may enter; otherwise only the current
			// one may.
			return !Trains.Any() || trafficDirection == direction;
		}

		public bool ShallStop(float headPosition, float lookAhead, RailroadDirection direction)
		{
			var from = GetBlockIndex(headPosition, direction);
			var to = GetBlockIndex(headPosition + lookAhead, direction);
			// True only when the look-ahead reaches a different block that is occupied. For
			// example, East with head 900 and look-ahead 200 spans blocks 0 and 1, so a train in
			// block 1 means stop.
			return from != to && TrainInBlock[to] != null;
		}

		public override void AddNeighbour(Point point) {
			for (var i = 0; i < 2; i++) {
				// The point becomes the endpoint at the index whose board grid point matches; a
				// point that matches neither end is ignored.
				if (point.GridPoint != BoardAutoBlock.GridPoints[i]) continue;
				EndPoints[i] = point;
				return;
			}
		}

		public override RailroadDirection HeadingFrom(Point point) {
			if (point == EndPoints[0]) {
				// Direction follows screen x order. From EndPoints[0] the result is East if
				// EndPoints[1] lies further right; from any other point it is West if that point
				// lies right of EndPoints[0].
				return EndPoints[1].GetBoardNode().GetPosition().x > point.GetBoardNode().GetPosition().x ? RailroadDirection.East : RailroadDirection.West;
			}
			return point.GetBoardNode().GetPosition().x > EndPoints[0].GetBoardNode().GetPosition().x ? RailroadDirection.West : RailroadDirection.East;
		}
	}
}
