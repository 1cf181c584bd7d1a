/*
 * Keeps an in-memory list of entities behind one ReaderWriterLockSlim, so lookups can run together
 * while every change runs alone. Subclasses supply IsMatch, which decides which stored entity an
 * identifier refers to. Get, Delete, Update and Move all act on the first entity that IsMatch
 * accepts. Read methods hand back new lists, so callers can enumerate them after the lock is
 * released, though the entities inside are the same objects as the stored ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Plugin.Services.DTO
{
    public abstract class GenericRepository<T>
    {
        /// <summary>
        /// Subclasses can reach this list directly, and such access does not take the lock.
        /// </summary>
        protected List<T> entities = new List<T>();
        /// <summary>
        /// The lock is created with the default no-recursion policy, so a predicate or IsMatch that
        /// calls back into this repository throws LockRecursionException.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// Decides whether a stored entity is the one the identifier names; the identifier is
        /// itself a T, often carrying only the key fields.
        /// </summary>
        protected abstract bool IsMatch(T entity, T identifier);

        // 添加
        public void Add(T entity)
        {
            _lock.EnterWriteLock();
            try
            {
                entities.Add(entity);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        // 批量添加
        public void AddRange(IEnumerable<T> entitiesToAdd)
        {
            _lock.EnterWriteLock();
            try
            {

                entities.AddRange(entitiesToAdd);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        // 删除
        public bool Delete(T identifier)
        {
            _lock.EnterWriteLock();
            try
            {
                var entity = entities.FirstOrDefault(e => IsMatch(e, identifier));
                if (entity != null)
                {
                    entities.Remove(entity);
                    return true;
                }
                return false;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        // 批量删除
        public int DeleteRange(Func<T, bool> predicate)
        {
            _lock.EnterWriteLock();
            try
            {
                // Matches are copied to a list first, so the removals below do not change the list
                // while Where is still enumerating it. The count returned is the number of
                // matches.
                var itemsToRemove = entities.Where(predicate).ToList();
                foreach (var item in itemsToRemove)
                {
                    entities.Remove(item);
                }
                return itemsToRemove.Count;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        // 更新
        public bool Update(T identifier, T newEntity)
        {
            _lock.EnterWriteLock();
            try
            {
                var existingEntity = entities.FirstOrDefault(e => IsMatch(e, identifier));
                if (existingEntity != null)
                {
                    // IndexOf finds the slot to overwrite, so the new entity keeps the old one's
                    // position.
                    int index = entities.IndexOf(existingEntity);
                    entities[index] = newEntity;
                    return true;
                }
                return false;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        // 根据条件获取单个
        public T Get(T identifier)
        {
            _lock.EnterReadLock();
            try
            {
                return entities.FirstOrDefault(e => IsMatch(e, identifier));
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        // 根据条件获取列表
        public List<T> Find(Func<T, bool> predicate)
        {
            _lock.EnterReadLock();
            try
            {
                return entities.Where(predicate).ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        // 分页获取
        public List<T> GetPaged(int pageIndex, int pageSize)
        {
            _lock.EnterReadLock();
            try
            {
                // pageIndex is zero-based: pageIndex 2 with pageSize 10 skips 20 items and returns
                // items 20 to 29, fewer near the end, or none past it.
                return entities.Skip(pageIndex * pageSize).Take(pageSize).ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        // 获取所有
        public List<T> GetAll()
        {
            _lock.EnterReadLock();
            try
            {
                return new List<T>(entities);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        // 批量清空
        public void Clear()
        {
            _lock.EnterWriteLock();
            try
            {
                entities.Clear();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        // 根据条件移动到指定位置
        public bool Move(T identifier, int newIndex)
        {
            _lock.EnterWriteLock();
            try
            {
                var entity = entities.FirstOrDefault(e => IsMatch(e, identifier));
                if (entity != null)
                {
                    entities.Remove(entity);

                    // newIndex counts positions after the removal. In [A,B,C], moving A to 2
                    // leaves [B,C], and since 2 is not below the count, A is appended to give
                    // [B,C,A]; moving A to 1 gives [B,A,C]. A negative index makes Insert throw.
                    if (newIndex >= entities.Count)
                    {
                        entities.Add(entity);
                    }
                    else
                    {
                        // 在指定位置插入元素
                        entities.Insert(newIndex, entity);
                    }

                    return true;
                }
                return false;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
    }
}
