/*
 * Keeps an ordered, size-capped list of data-file blocks in memory and tracks the offset of the
 * first held block. The constructor sets the cap from the configured field count. AddBuffer drops
 * the oldest blocks to stay under that cap, and ReadEntireFile fills the list block by block from
 * a DataFileOperator. Lookups scan the list in order for the block whose point range holds a given
 * point.
 */
using System;
using System.Collections;

namespace PowerTool
{
    public class DiscCache
    {
        private ulong offset;
        private ArrayList bufferList = null;
        private uint maxBuffers = 0;
        private uint fieldCount = 0;

        /*
         * Constructors/ Destructors
         */
        public DiscCache()
        {
            offset = 0;
            fieldCount = GlobalSetting.GetSettings().fieldCount;

            // Estimated bytes per block: 16 plus 10000 points of fieldCount floats. For example,
            // fieldCount 4 gives 160016 bytes, so 134217728 / 160016 allows 838 buffers.
            uint size = (uint)(16 + 10000 * (fieldCount * (uint)sizeof(float)));
            maxBuffers = MAXSIZE / size;
            bufferList = new System.Collections.ArrayList((int)maxBuffers);
        }

        /*
         * Methods
         */
        public void AddBuffer(newDataFileBuffer block)
        {
            if (block != null)
            {
                
                // Removes from the front, where the oldest added blocks sit, until there is room.
                // The Count > 0 test ends the loop when maxBuffers is zero.
                while ((bufferList.Count > 0) && (bufferList.Count >= maxBuffers))
                {
                    RemoveBuffer(0);
                }
               
                bufferList.Add(block);

                if (bufferList.Count > 0)
                {
                    // The offset field always follows the first held block, so it moves forward as
                    // old blocks are dropped.
                    offset = ((newDataFileBuffer)bufferList[0]).Offset;
                }
            }
        }

        public void RemoveBuffer(int buffer)
        {
            if((buffer >= 0) && (buffer < bufferList.Count))
            {
                bufferList.RemoveAt(buffer);

                // If the list becomes empty, offset keeps its previous value.
                if (bufferList.Count > 0)
                {
                    offset = ((newDataFileBuffer)bufferList[0]).Offset;
                }
            }
        }

        public void ReadEntireFile(DataFileOperator dataFile)
        {
            // This local counter is separate from the offset field, which this method leaves
            // unchanged. It advances by 10000 per block read.
            ulong offset = 0;
            bool bComplete = false;
            while (!bComplete)
            {
                newDataFileBuffer newBlock = new newDataFileBuffer();
                if (dataFile.ReadBlock(offset, newBlock, 1u) == true)
                {
                    bufferList.Add(newBlock);
                    offset += 10000;
                }
                else
                {
                    bComplete = true;
                }

                if (bufferList.Count >= maxBuffers)
                {
                    bComplete = true;
                }
            }
        }

        public int GetBufferIndexForPoint(ulong point)
        {
            int retVal = -1;
            for (int i = 0; i < bufferList.Count; i++)
            {
                newDataFileBuffer currBlock = (newDataFileBuffer)bufferList[i];
                // The range is half-open, so a point equal to Offset + PointCount belongs to the
                // next block. The first match wins, and -1 means no block holds the point.
                if ((point >= currBlock.Offset) &&
                    (point < (currBlock.Offset + currBlock.PointCount)))
                {
                    retVal = i;
                    break;
                }
            }
            return retVal;
        }

        public newDataFileBuffer GetBufferForPoint(ulong point)
        {
            newDataFileBuffer retVal = null;
            int cursor = GetBufferIndexForPoint(point);
            if ((cursor >= 0) && (cursor < bufferList.Count))
            {
                retVal = (newDataFileBuffer)bufferList[cursor];
            }
            return retVal;
        }

        public newDataFileBuffer GetBuffer(int buffer)
        {
            newDataFileBuffer retVal = null;
            if ((buffer >= 0) && (buffer < bufferList.Count))
            {
                retVal = (newDataFileBuffer)bufferList[buffer];
            }
            return retVal;
        }

        /*
         * Accessors
         */
        public ulong Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        public uint BufferCount
        {
            get { return (uint)bufferList.Count; }
        }

        // The max size for our cache
        public const int MAXSIZE = 128 * 1048576; // 128 Megabytes.
    }
}
