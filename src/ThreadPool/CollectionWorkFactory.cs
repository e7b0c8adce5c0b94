/*
 * Hands out works from a queue whose nodes are wrappers, each holding its own queue of works.
 * Read, holding the factory mutex, stays on the cursor's wrapper while it has items. Once that
 * wrapper is finished, suspended or cancelled, Read moves to the next wrapper, dropping finished
 * and cancelled wrappers from the queue. A wrapper is started before its first item is read, and
 * Read returns null when no item is found.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ThreadPool
{
    public class CollectionWorkFactory<T> : AbstractWorkFactory<T> where T : Work
    {
        /// <summary>
        /// Three tasks run in parallel unless another count is given.
        /// </summary>
        public CollectionWorkFactory(int parellelTasks=3)
            : base(parellelTasks)
        {
        }

        //读取任务(工厂模式)
        public async override Task<T> Read()
        {
            //处理
            Work result = null;
            // Because a Mutex is owned by a thread, the release in finally has to happen on the
            // thread that took it, so the wrapper's start below is waited for on this thread.
            this.Lock();
            try
            {
                bool isWork = false;
                LinkedListNode<T> node = null;
                while (true)
                {
                    var currentNode = CurrentNode;
                    var currentWorkWrapper = currentNode != null ? currentNode.Value as CollectionWorkWrapper : null;

                    //当前类型的任务已完成，需要进行下一个
                    if (currentNode == null || (currentWorkWrapper.IsStarted
                            && !currentWorkWrapper.HasNext) || currentWorkWrapper.IsSuspended
                            || currentWorkWrapper.IsCanceled)
                    {
                        //循环一边任务队列
                        if (this.HasNext)
                        {
                            isWork = true;
                            // The cursor moves on before the old node is removed. Remove then sees
                            // that the cursor is no longer on that node and leaves it alone.
                            node = this.NextNode;

                            //如果下个任务为空，且当前类任务工厂已添加到数据串，且任务未取消或者阻塞，且工厂任务队列有下个任务
                            //PS:这种机制是防止任务同时执行可能出现的问题，特别是数据唯一性的问题
                            if (node == null && currentWorkWrapper != null && currentWorkWrapper.IsStarted
                                && !currentWorkWrapper.HasNext && this.HasNext)
                            {
                                this.Reset();
                                node = this.NextNode;
                            }

                            //当前任务不为空时，如果当前需要自任务已经结束或者被取消了，从数据循环中移除
                            if (currentNode != null)
                            {
                                // A suspended wrapper stays queued even with nothing left, while a
                                // cancelled one is always removed.
                                if ((!currentWorkWrapper.IsSuspended && !currentWorkWrapper.HasNext)
                                    || currentWorkWrapper.IsCanceled)
                                {
                                    Remove(currentNode);
                                }
                            }

                            //如果还是拿不到新的任务，且工厂任务队列中还有任务，继续尝试获取任务直到获取到未暂停与未取消任务
                            while (node != null)
                            {
                                // Suspended nodes are stepped over but kept. Cancelled ones are
                                // removed only after the cursor has moved past them, so the cursor
                                // never rests on a removed node.
                                if (node.Value.IsSuspended)
                                {
                                    node = this.NextNode;
                                }
                                else
                                {
                                    if (!node.Value.IsCanceled)
                                    {
                                        break;
                                    }
                                    LinkedListNode<T> next = this.NextNode;
                                    node.List.Remove(node);
                                    node = next;
                                }
                            }
                        }
                    }
                    else
                    {
                        //当前工厂任务没有启动直接执行
                        if (!currentWorkWrapper.IsStarted)
                        {
                            // A wrapper that has not started is taken as the new work so that it
                            // is started below.
                            isWork = true;
                            node = currentNode;
                        }
                        else
                        {
                            //当前工厂任务队列中获取任务
                            result = currentWorkWrapper.Next;
                        }
                    }

                    //拿到了一个新的任务 
                    if (isWork && node != null)
                    {
                        CollectionWorkWrapper wrapper = node.Value as CollectionWorkWrapper;

                        //如果任务没有启动，同步先去执行异步任务，转回异步线程
                        if (!wrapper.IsStarted)
                        {
                            wrapper.PreExecute().Wait();
                        }

                        //如果wrapper任务不为空，继续尝试获取任务
                        if (wrapper.HasNext)
                        {
                            result = wrapper.Next;
                        }
                        else
                        {
                            //如果wrp任务结束且wrp工厂的任务队列存在任务，继续尝试获任务
                            if (!wrapper.HasNext && this.HasNext)
                            {
                                // Loops again with the cursor on this empty wrapper. The next pass
                                // treats it as finished, removes it and moves past it.
                                continue;
                            }
                        }
                    }
                    break;
                }
            }
            finally
            {
                this.Unlock();
            }
            // When no item was found, result stays null and null is returned.
            return (T)result;
        }
    }
}
