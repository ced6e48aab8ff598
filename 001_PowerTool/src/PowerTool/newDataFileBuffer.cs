using System;
using System.Linq;
using System.Collections;

namespace PowerTool
{
    /// <summary>
    ///  Buffer for a set of points that are read from
    /// the data file all at once.  The are the points
    /// that are shown in the graph at one time.
    /// </summary>
	public class newDataFileBuffer
	{
		private ArrayList queue = null;
		/// <summary>
		/// UInt64.MaxValue after Clear marks an empty buffer that has no position yet.
		/// </summary>
		private UInt64 offset;	/*	the offset of the first point in the buffer	*/
		/// <summary>
		/// pointCount is always the sum of Math.Max(1, RepeatCount) over the queue; AddPoint and
		/// RemoveEntry keep it that way.
		/// </summary>
		private UInt32 pointCount;	/*	The number of points read in.  
										The actual number of points worth of data, 
										not the number of entries in the queue. */
		private UInt32 fieldCount;	/*	What the device returned in it's 13 byte header.  
										Tells us how many fields are in the upcoming data. */

		/// <summary>
		/// Text description of the buffer.
		/// </summary>
		public override string ToString()
		{
			return "offset=" + offset + " count=" + pointCount;
		}

		public UInt32 FieldCount
		{
			get { return fieldCount; }
			set { fieldCount = value; }
		}

		public UInt64 Offset
		{
			get { return offset; }
			set { offset = value; }
		}

		public UInt32 PointCount
		{
			get { return pointCount; }
			set { if (pointCount != value)
			{
				pointCount = value;
				} }
		}

		public Int64 QueueCount
		{
			get { return queue.Count; }
		}

		public UInt32 DeepCount
		{
			get
			{
				UInt32 count = 0;
				foreach( newDataFilePoint dfp in queue)
				{
					// A repeat count of 0 still counts as one point, so entries with {0, 3, 1}
					// give 1+3+1 = 5.
					count += Math.Max(1, dfp.RepeatCount);
				}

				return count;
			}
		}

		public bool HasRepeats
		{
			// When no entry repeats, pointCount equals queue.Count, so point indices and entry
			// indices are the same.
			get { return (pointCount > queue.Count); }
		}

		public newDataFileBuffer()
		{
			queue = new ArrayList();
		}

		public newDataFileBuffer( UInt64 offset, UInt32 fieldCount)
		{
			this.offset = offset;
			this.fieldCount = fieldCount;
			this.pointCount = 0;
			this.queue = new ArrayList();
		}

		/// <summary>
		/// Empty the buffer.
		/// </summary>
		public void Clear()
		{
			offset = UInt64.MaxValue;
			pointCount = 0;
			fieldCount = 0;
			queue.Clear();
		}

		/// <summary>
		/// Copy to another object
		/// </summary>
		/// <param name="toBuffer"></param>
		public void CopyTo(newDataFileBuffer toBuffer)
		{
			toBuffer.offset = this.offset;
			toBuffer.pointCount = this.pointCount;
			toBuffer.fieldCount = this.fieldCount;

			// Clone replaces this list straight away; it is only kept when Clone throws.
			toBuffer.queue = new ArrayList( queue.Count);
			try
			{
				toBuffer.queue = (ArrayList)(queue.Clone());
			}
			catch
			{
				Console.WriteLine( "From ArrayList.Count :{0}/{1}, To ArrayList.Count:{1}/{2}", queue.Count, queue.Capacity, toBuffer.pointCount, toBuffer.queue.Capacity);
			}
		}

		/// <summary>
		/// Copy the object in a thread safe manner.
		/// </summary>
		/// <param name="toBuffer"></param>
		public void SyncCopyObject(newDataFileBuffer toBuffer)
		{
			// The locks are on the destination and source buffer objects, which CopyTo does not
			// replace.
			lock (toBuffer)
			{
				lock (this)
				{
					CopyTo(toBuffer);
				}
			}
		}

		/// <summary>
		/// Add a point to the buffer.
		/// </summary>
		/// <param name="dfp"></param>
		public void AddPoint(newDataFilePoint dfp)
		{
			queue.Add(dfp);
			// Adding an entry with a repeat count of 0 or 1 adds one point.
			pointCount += Math.Max(1, dfp.RepeatCount);
		}

		/// <summary>
		/// Remove a point from the buffer.
		/// </summary>
		/// <param name="entry"></param>
		public void RemoveEntry(int entry)
		{
			// A negative entry is not checked here, and RemoveAt throws on it.
			if (entry < queue.Count)
			{
				newDataFilePoint dfp = (newDataFilePoint)queue[entry];

				pointCount -= Math.Max(1, dfp.RepeatCount);

				queue.RemoveAt(entry);
			}

		}

		/// <summary>
		/// To ignore the fact that the buffer queue is a different size from the buffer point count,
		/// we use the point as the index.  Get the point at the index
		/// </summary>
		/// <param name="point"></param>
		/// <returns></returns>
		public newDataFilePoint GetPoint(int point)
		{
			newDataFilePoint dfp = null;

			int entry = EntryIndex(point);

			if (-1 != entry && entry < queue.Count)
			{
				dfp = (newDataFilePoint)queue[entry];
				if (null != dfp)
				{
					// Reading a point writes the count back, so any RepeatCount below 1 becomes 1
					// in place.
					dfp.RepeatCount = Math.Max(1, dfp.RepeatCount);
				}
			}
			return dfp;
		}

		/// <summary>
		/// Get an entry by index and are aware that the point totals may not agree.
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		public newDataFilePoint GetEntry(int entry)
		{
			newDataFilePoint dfp = null;

			if (entry < queue.Count)
			{
				dfp = (newDataFilePoint)queue[entry];
				dfp.RepeatCount = Math.Max(1, dfp.RepeatCount);
			}

			return dfp;
		}

		/// <summary>
		/// returns the entry index for the point index.  -1 on error.
		/// </summary>
		/// <param name="pointIndex"></param>
		/// <returns></returns>
		private int EntryIndex(int pointIndex)
		{
			int entryIndex = -1;

			if (HasRepeats)
			{
				// go through until we find the entry that
				// contains the point.  Return index of entry.
				int i;
				uint count = 0;
				for (i = 0; i < queue.Count; i++)
				{
					newDataFilePoint dfp = (newDataFilePoint)queue[i];
					// The entry is found by running count: with repeats {2, 3}, points 0-1 map to
					// entry 0 and points 2-4 to entry 1.
					if (pointIndex < count + Math.Max(1, dfp.RepeatCount))
					{
						entryIndex = i;
						break;
					}
					count += Math.Max(1, dfp.RepeatCount);
				}
			}
			else
			{
				//	no repeats, the index are the same.
				entryIndex = pointIndex;
			}

			// Returns -1 when the point lies past the last entry; without repeats, the index is
			// returned unchecked.
			return entryIndex;
		}
	}
}
