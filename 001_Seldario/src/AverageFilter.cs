/*
 * Keeps a moving average of the last numOfValues floats, holding the values in a queue beside
 * their running sum so each step adds one value and drops at most one. SetFilterDesc must run
 * before Filter, since it sets the window and creates the queue.
 */
using System.Collections.Generic;

namespace Seldario
{
    public class AverageFilter : IDataFilter
    {
        // number of value used for generateing the averaging value 
        private int m_numOfValues;
        private Queue<float> m_valueQueue;
        private float m_sum;

        #region IDataFilter Members

        public void SetFilterDesc(DataFilterDesc desc)
        {
            AverageFilterDesc averDesc = (AverageFilterDesc)desc;
            m_numOfValues = averDesc.numOfValues;
            m_valueQueue = new Queue<float>();
            m_sum = 0;
        }

        public float Filter(float inData)
        {
            // filter infinity value due to failure of tracking. 
           if (float.IsInfinity(inData) || float.IsNaN(inData))
               return 0;

            // Once the window is full the oldest value leaves the sum: with a window of 3, inputs
            // 1, 2, 3, 4 give 1, 1.5, 2, then (6 - 1 + 4) / 3 = 3.
            if (m_numOfValues == m_valueQueue.Count)
            {
                m_sum -= m_valueQueue.Dequeue();
            }
            m_sum += inData;
            m_valueQueue.Enqueue(inData);

            return m_sum / m_valueQueue.Count;
        }

        #endregion
    }
}
