/*
 * Keeps a retry delay in seconds. Each reported failure grows it by 30 to 39 percent, cuts it to
 * whole seconds and caps it at the maximum. A success puts it back to the initial value.
 */
using System;


namespace AlvoVik.Communications
{
    public class Retry
    {
        private int m_current;
        public int current
        {
            get { return m_current; }
        }

        private int initial;
        private int maximum;

        /// <param name="initialSeconds"></param>
        /// <param name="maximumSeconds"></param>
        public Retry(int initialSeconds, int maximumSeconds)
        {
            this.initial = initialSeconds;
            this.maximum = maximumSeconds;
            this.m_current = this.initial;
        }

        /// <summary>
        /// Call this if the resource is usable.
        /// </summary>
        public void Succeeded()
        {
            this.m_current = this.initial;
            Logger.Log("Retry reset to initial " + m_current.ToString());
        }

        /// <summary>
        /// Call this if the resource is unusable.
        /// </summary>
        public void Failed()
        {
            try
            {
                float c = this.m_current;
                Random r = new Random();
                // Random.Next(30, 40) yields 30 to 39. A delay of 5 becomes 6.5 to 6.95 and is cut
                // to 6. With a maximum of 300, a delay of 250 grows to at least 325 and is clamped
                // to 300.
                float add = ((c * r.Next(30, 40)) / 100);
                c = c + add;
                if (c > this.maximum)
                {
                    c = this.maximum;
                }
                this.m_current = (int)c;
                Logger.Log("Retry set to " + m_current.ToString());
            }
            catch (Exception e)
            {
                Logger.Log("Retry.Failed", e);
            }
        }
    }
}
