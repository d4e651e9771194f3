/*
 * Stand-in for three functions of Windows' kernel32.dll (BeginUpdateResource, UpdateResource and
 * EndUpdateResource), so that JalreRel.Shared's resource editors run off Windows. It is built as
 * libkernel32.dll.so beside the calling assembly, the name that .NET probes for
 * DllImport("kernel32.dll"). It reads a PE file (PE32 or PE32+), holds its resources in memory
 * and, on EndUpdateResource, rewrites the file with a rebuilt resource section. Like Windows, the
 * rewritten file keeps nothing that followed its last section.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    /* NULL for an integer id. */
    uint16_t *text;
    uint32_t length;
    uint16_t id;
} ResourceName;

typedef struct
{
    ResourceName type;
    ResourceName name;
    uint16_t language;
    uint32_t code_page;
    uint8_t *data;
    uint32_t size;
} Resource;

typedef struct
{
    uint32_t optional;
    uint32_t sections;
    uint16_t section_count;
    uint32_t directories;
    uint32_t directory_count;
    uint32_t section_alignment;
    uint32_t file_alignment;
} PeLayout;

typedef struct
{
    char *path;
    uint8_t *file;
    size_t file_size;
    PeLayout pe;
    Resource *resources;
    size_t count;
    size_t capacity;
} UpdateHandle;

/* Offsets of the fields of a 40-byte section header. */
enum { VIRTUAL_SIZE = 8, VIRTUAL_ADDRESS = 12, RAW_SIZE = 16, RAW_POINTER = 20 };
enum { RESOURCE_DIRECTORY = 2, RELOCATION_DIRECTORY = 5 };

static uint16_t read16(const uint8_t *at) { return (uint16_t)(at[0] | (at[1] << 8)); }
static uint32_t read32(const uint8_t *at) { return (uint32_t)read16(at) | ((uint32_t)read16(at + 2) << 16); }
static void write16(uint8_t *at, uint32_t value) { at[0] = (uint8_t)value; at[1] = (uint8_t)(value >> 8); }
static void write32(uint8_t *at, uint32_t value) { write16(at, value); write16(at + 2, value >> 16); }
static uint32_t align_up(uint32_t value, uint32_t alignment) { return alignment ? (value + alignment - 1) / alignment * alignment : value; }

static int read_layout(const uint8_t *file, size_t size, PeLayout *pe)
{
    if (size < 64 || file[0] != 'M' || file[1] != 'Z')
    {
        return 0;
    }

    uint32_t signature = read32(file + 60);
    if ((uint64_t)signature + 24 > size || memcmp(file + signature, "PE\0\0", 4) != 0)
    {
        return 0;
    }

    uint16_t optional_size = read16(file + signature + 20);
    pe->section_count = read16(file + signature + 6);
    pe->optional = signature + 24;
    pe->sections = pe->optional + optional_size;
    if ((uint64_t)pe->sections + 40u * pe->section_count > size || optional_size < 96)
    {
        return 0;
    }

    /* The data directories follow the 32-bit fields of PE32, or the wider 64-bit ones of PE32+. */
    uint16_t magic = read16(file + pe->optional);
    uint32_t count_field = magic == 0x10b ? 92 : magic == 0x20b ? 108 : 0;
    if (count_field == 0 || count_field + 4u > optional_size)
    {
        return 0;
    }

    pe->directories = pe->optional + count_field + 4;
    pe->directory_count = read32(file + pe->optional + count_field);
    if (pe->directory_count > (optional_size - count_field - 4u) / 8)
    {
        pe->directory_count = (optional_size - count_field - 4u) / 8;
    }

    pe->section_alignment = read32(file + pe->optional + 32);
    pe->file_alignment = read32(file + pe->optional + 36);
    return 1;
}

static const uint8_t *section_header(const uint8_t *file, const PeLayout *pe, int index)
{
    return file + pe->sections + 40u * (uint32_t)index;
}

static int section_of_rva(const uint8_t *file, const PeLayout *pe, uint32_t rva)
{
    for (int i = 0; i < pe->section_count; i++)
    {
        const uint8_t *section = section_header(file, pe, i);
        uint32_t start = read32(section + VIRTUAL_ADDRESS);
        uint32_t size = read32(section + VIRTUAL_SIZE);
        if (size < read32(section + RAW_SIZE))
        {
            size = read32(section + RAW_SIZE);
        }

        if (rva >= start && rva - start < size)
        {
            return i;
        }
    }

    return -1;
}

/* Returns the file offset of an RVA that lies in a section's raw data, or 0 when it lies in none. */
static size_t rva_to_offset(const uint8_t *file, size_t size, const PeLayout *pe, uint32_t rva, uint32_t length)
{
    int index = section_of_rva(file, pe, rva);
    if (index < 0)
    {
        return 0;
    }

    const uint8_t *section = section_header(file, pe, index);
    uint32_t inside = rva - read32(section + VIRTUAL_ADDRESS);
    uint64_t offset = (uint64_t)read32(section + RAW_POINTER) + inside;
    if ((uint64_t)inside + length > read32(section + RAW_SIZE) || offset + length > size)
    {
        return 0;
    }

    return (size_t)offset;
}

static int same_name(const ResourceName *left, const ResourceName *right)
{
    if (left->text == NULL || right->text == NULL)
    {
        return left->text == right->text && left->id == right->id;
    }

    return left->length == right->length && memcmp(left->text, right->text, left->length * 2u) == 0;
}

/* Named entries come before ids; names sort by their UTF-16 code units, ids by value. */
static int compare_names(const ResourceName *left, const ResourceName *right)
{
    if (left->text == NULL || right->text == NULL)
    {
        if (left->text != NULL || right->text != NULL)
        {
            return left->text != NULL ? -1 : 1;
        }

        return (int)left->id - (int)right->id;
    }

    for (uint32_t i = 0; i < left->length && i < right->length; i++)
    {
        if (left->text[i] != right->text[i])
        {
            return (int)left->text[i] - (int)right->text[i];
        }
    }

    return (int)left->length - (int)right->length;
}

static int compare_resources(const void *left, const void *right)
{
    const Resource *a = left;
    const Resource *b = right;
    int order = compare_names(&a->type, &b->type);
    if (order == 0)
    {
        order = compare_names(&a->name, &b->name);
    }

    return order != 0 ? order : (int)a->language - (int)b->language;
}

static void free_name(ResourceName *name)
{
    free(name->text);
}

static void free_handle(UpdateHandle *handle)
{
    for (size_t i = 0; i < handle->count; i++)
    {
        free_name(&handle->resources[i].type);
        free_name(&handle->resources[i].name);
        free(handle->resources[i].data);
    }

    free(handle->resources);
    free(handle->file);
    free(handle->path);
    free(handle);
}

/* Takes over the names; the data is copied. An entry with the same key is replaced. */
static int put_resource(UpdateHandle *handle, ResourceName type, ResourceName name, uint16_t language, uint32_t code_page, const uint8_t *data, uint32_t size)
{
    uint8_t *copy = malloc(size ? size : 1);
    if (copy == NULL)
    {
        return 0;
    }

    memcpy(copy, data, size);
    for (size_t i = 0; i < handle->count; i++)
    {
        Resource *existing = &handle->resources[i];
        if (same_name(&existing->type, &type) && same_name(&existing->name, &name) && existing->language == language)
        {
            free(existing->data);
            free_name(&type);
            free_name(&name);
            existing->data = copy;
            existing->size = size;
            return 1;
        }
    }

    if (handle->count == handle->capacity)
    {
        size_t capacity = handle->capacity ? handle->capacity * 2 : 16;
        Resource *grown = realloc(handle->resources, capacity * sizeof(Resource));
        if (grown == NULL)
        {
            free(copy);
            return 0;
        }

        handle->resources = grown;
        handle->capacity = capacity;
    }

    handle->resources[handle->count++] = (Resource){ type, name, language, code_page, copy, size };
    return 1;
}

/* A directory entry's name is an id, or with the high bit set the offset of a counted UTF-16 string. */
static int read_name(const uint8_t *file, size_t base, size_t limit, uint32_t field, ResourceName *name)
{
    memset(name, 0, sizeof(*name));
    if ((field & 0x80000000u) == 0)
    {
        name->id = (uint16_t)field;
        return 1;
    }

    size_t at = base + (field & 0x7fffffffu);
    if (at + 2 > limit || at + 2 + read16(file + at) * 2u > limit)
    {
        return 0;
    }

    name->length = read16(file + at);
    name->text = malloc(name->length * 2u + 2);
    if (name->text == NULL)
    {
        return 0;
    }

    for (uint32_t i = 0; i < name->length; i++)
    {
        name->text[i] = read16(file + at + 2 + i * 2);
    }

    return 1;
}

/* Returns the offset of a subdirectory's entry count, or 0 when the entry isn't a valid one. */
static size_t subdirectory(size_t base, size_t limit, uint32_t field, uint32_t *entries, const uint8_t *file)
{
    size_t at = base + (field & 0x7fffffffu);
    if ((field & 0x80000000u) == 0 || at + 16 > limit)
    {
        return 0;
    }

    *entries = (uint32_t)read16(file + at + 12) + read16(file + at + 14);
    return at + 16 + *entries * 8u <= limit ? at : 0;
}

static int read_resources(UpdateHandle *handle, const PeLayout *pe)
{
    const uint8_t *file = handle->file;
    if (pe->directory_count <= RESOURCE_DIRECTORY)
    {
        return 1;
    }

    uint32_t rva = read32(file + pe->directories + RESOURCE_DIRECTORY * 8);
    uint32_t root_size = read32(file + pe->directories + RESOURCE_DIRECTORY * 8 + 4);
    if (rva == 0 || root_size == 0)
    {
        return 1;
    }

    size_t base = rva_to_offset(file, handle->file_size, pe, rva, 16);
    int index = section_of_rva(file, pe, rva);
    if (base == 0)
    {
        return 0;
    }

    const uint8_t *section = section_header(file, pe, index);
    size_t limit = (size_t)read32(section + RAW_POINTER) + read32(section + RAW_SIZE);
    limit = limit < handle->file_size ? limit : handle->file_size;
    uint32_t types;
    size_t root = subdirectory(base, limit, 0x80000000u, &types, file);
    for (uint32_t t = 0; root && t < types; t++)
    {
        const uint8_t *type_entry = file + root + 16 + t * 8;
        uint32_t names;
        size_t type_directory = subdirectory(base, limit, read32(type_entry + 4), &names, file);
        for (uint32_t n = 0; type_directory && n < names; n++)
        {
            const uint8_t *name_entry = file + type_directory + 16 + n * 8;
            uint32_t languages;
            size_t name_directory = subdirectory(base, limit, read32(name_entry + 4), &languages, file);
            for (uint32_t l = 0; name_directory && l < languages; l++)
            {
                const uint8_t *language_entry = file + name_directory + 16 + l * 8;
                size_t leaf = base + read32(language_entry + 4);
                if ((read32(language_entry + 4) & 0x80000000u) != 0 || leaf + 16 > limit)
                {
                    return 0;
                }

                uint32_t size = read32(file + leaf + 4);
                size_t data = rva_to_offset(file, handle->file_size, pe, read32(file + leaf), size);
                ResourceName type_name;
                ResourceName name;
                if (data == 0 || !read_name(file, base, limit, read32(type_entry), &type_name))
                {
                    return 0;
                }

                if (!read_name(file, base, limit, read32(name_entry), &name))
                {
                    free_name(&type_name);
                    return 0;
                }

                if (!put_resource(handle, type_name, name, (uint16_t)read32(language_entry), read32(file + leaf + 8), file + data, size))
                {
                    return 0;
                }
            }

            if (!name_directory)
            {
                return 0;
            }
        }

        if (!type_directory)
        {
            return 0;
        }
    }

    return root != 0;
}

static char *utf16_to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0)
    {
        length++;
    }

    char *result = malloc(length * 3 + 1);
    char *out = result;
    for (size_t i = 0; result != NULL && i < length; i++)
    {
        uint32_t code = text[i];
        if (code >= 0xd800 && code < 0xdc00 && text[i + 1] >= 0xdc00 && text[i + 1] < 0xe000)
        {
            code = 0x10000 + ((code - 0xd800) << 10) + (text[++i] - 0xdc00);
        }

        if (code < 0x80)
        {
            *out++ = (char)code;
        }
        else if (code < 0x800)
        {
            *out++ = (char)(0xc0 | (code >> 6));
            *out++ = (char)(0x80 | (code & 0x3f));
        }
        else if (code < 0x10000)
        {
            *out++ = (char)(0xe0 | (code >> 12));
            *out++ = (char)(0x80 | ((code >> 6) & 0x3f));
            *out++ = (char)(0x80 | (code & 0x3f));
        }
        else
        {
            *out++ = (char)(0xf0 | (code >> 18));
            *out++ = (char)(0x80 | ((code >> 12) & 0x3f));
            *out++ = (char)(0x80 | ((code >> 6) & 0x3f));
            *out++ = (char)(0x80 | (code & 0x3f));
        }
    }

    if (result != NULL)
    {
        *out = 0;
    }

    return result;
}

void *BeginUpdateResource(const uint16_t *path, int32_t delete_existing)
{
    UpdateHandle *handle = calloc(1, sizeof(UpdateHandle));
    if (handle == NULL || path == NULL || (handle->path = utf16_to_utf8(path)) == NULL)
    {
        free(handle);
        return NULL;
    }

    FILE *stream = fopen(handle->path, "rb");
    if (stream != NULL && fseek(stream, 0, SEEK_END) == 0)
    {
        long size = ftell(stream);
        handle->file = size > 0 ? malloc((size_t)size) : NULL;
        rewind(stream);
        if (handle->file != NULL && fread(handle->file, 1, (size_t)size, stream) == (size_t)size)
        {
            handle->file_size = (size_t)size;
        }
    }

    if (stream != NULL)
    {
        fclose(stream);
    }

    if (handle->file_size == 0 || !read_layout(handle->file, handle->file_size, &handle->pe) || (!delete_existing && !read_resources(handle, &handle->pe)))
    {
        free_handle(handle);
        return NULL;
    }

    return handle;
}

int32_t UpdateResource(void *update, intptr_t type, intptr_t name, uint16_t language, const uint8_t *data, uint32_t size)
{
    /* The callers pass integer ids only; a string pointer would lie above 0xFFFF. */
    if (update == NULL || (uintptr_t)type > 0xffff || (uintptr_t)name > 0xffff || (data == NULL && size != 0))
    {
        return 0;
    }

    ResourceName type_name = { NULL, 0, (uint16_t)type };
    ResourceName resource_name = { NULL, 0, (uint16_t)name };
    return put_resource(update, type_name, resource_name, language, 0, data, size);
}

static uint32_t name_field(uint8_t *out, const ResourceName *name, size_t *next_string)
{
    if (name->text == NULL)
    {
        return name->id;
    }

    uint32_t field = 0x80000000u | (uint32_t)*next_string;
    write16(out + *next_string, name->length);
    for (uint32_t i = 0; i < name->length; i++)
    {
        write16(out + *next_string + 2 + i * 2, name->text[i]);
    }

    *next_string += 2 + name->length * 2u;
    return field;
}

static void directory_header(uint8_t *at, const Resource *first, size_t count, int by_type)
{
    uint32_t named = 0;
    uint32_t ids = 0;
    for (size_t i = 0; i < count; i++)
    {
        const ResourceName *key = by_type ? &first[i].type : &first[i].name;
        if (i > 0 && same_name(by_type ? &first[i - 1].type : &first[i - 1].name, key))
        {
            continue;
        }

        if (key->text != NULL)
        {
            named++;
        }
        else
        {
            ids++;
        }
    }

    write16(at + 12, named);
    write16(at + 14, ids);
}

/*
 * Builds the section: every directory (root, types, names), then the data entries, the name
 * strings, and the data itself on 8-byte boundaries. Returns its size, or 0 when out of memory.
 */
static uint32_t build_section(const UpdateHandle *handle, uint32_t section_rva, uint8_t **section)
{
    const Resource *resources = handle->resources;
    size_t count = handle->count;
    size_t types = 0;
    size_t names = 0;
    size_t strings = 0;
    size_t data = 0;
    for (size_t i = 0; i < count; i++)
    {
        int new_type = i == 0 || !same_name(&resources[i - 1].type, &resources[i].type);
        int new_name = new_type || !same_name(&resources[i - 1].name, &resources[i].name);
        types += new_type;
        names += new_name;
        strings += new_type && resources[i].type.text ? 2 + resources[i].type.length * 2u : 0;
        strings += new_name && resources[i].name.text ? 2 + resources[i].name.length * 2u : 0;
        data += align_up(resources[i].size, 8);
    }

    size_t next_type_directory = 16 + 8 * types;
    size_t next_name_directory = next_type_directory + 16 * types + 8 * names;
    size_t entries = next_name_directory + 16 * names + 8 * count;
    size_t next_string = entries + 16 * count;
    size_t next_data = align_up((uint32_t)(next_string + strings), 8);
    uint8_t *out = calloc(next_data + data + 1, 1);
    if (out == NULL)
    {
        return 0;
    }

    directory_header(out, resources, count, 1);
    size_t root_entry = 16;
    for (size_t i = 0, end; i < count; i = end)
    {
        for (end = i + 1; end < count && same_name(&resources[end].type, &resources[i].type); end++)
        {
        }

        write32(out + root_entry, name_field(out, &resources[i].type, &next_string));
        write32(out + root_entry + 4, 0x80000000u | (uint32_t)next_type_directory);
        root_entry += 8;
        directory_header(out + next_type_directory, resources + i, end - i, 0);
        size_t type_entry = next_type_directory + 16;
        for (size_t k = i, name_end; k < end; k = name_end)
        {
            for (name_end = k + 1; name_end < end && same_name(&resources[name_end].name, &resources[k].name); name_end++)
            {
            }

            write32(out + type_entry, name_field(out, &resources[k].name, &next_string));
            write32(out + type_entry + 4, 0x80000000u | (uint32_t)next_name_directory);
            type_entry += 8;
            write16(out + next_name_directory + 14, (uint32_t)(name_end - k));
            for (size_t x = k; x < name_end; x++)
            {
                uint8_t *language_entry = out + next_name_directory + 16 + (x - k) * 8;
                uint8_t *leaf = out + entries + 16 * x;
                write32(language_entry, resources[x].language);
                write32(language_entry + 4, (uint32_t)(entries + 16 * x));
                write32(leaf, section_rva + (uint32_t)next_data);
                write32(leaf + 4, resources[x].size);
                write32(leaf + 8, resources[x].code_page);
                memcpy(out + next_data, resources[x].data, resources[x].size);
                next_data += align_up(resources[x].size, 8);
            }

            next_name_directory += 16 + 8 * (name_end - k);
        }

        next_type_directory = type_entry;
    }

    *section = out;
    return (uint32_t)next_data;
}

static int32_t write_update(UpdateHandle *handle)
{
    PeLayout pe = handle->pe;
    const uint8_t *file = handle->file;
    if (pe.directory_count <= RESOURCE_DIRECTORY)
    {
        return 0;
    }

    /*
     * Only a section of its own, named .rsrc, is rebuilt: resources kept inside another section's
     * data (as in some precompiled images) can't be moved without losing that data.
     */
    uint32_t resource_rva = read32(file + pe.directories + RESOURCE_DIRECTORY * 8);
    int index = -1;
    for (int i = 0; i < pe.section_count; i++)
    {
        index = memcmp(section_header(file, &pe, i), ".rsrc\0\0", 8) == 0 ? i : index;
    }

    if (index < 0 || (resource_rva != 0 && section_of_rva(file, &pe, resource_rva) != index))
    {
        return 0;
    }

    qsort(handle->resources, handle->count, sizeof(Resource), compare_resources);
    const uint8_t *old_header = section_header(file, &pe, index);
    const uint8_t *next_header = old_header + 40;
    uint32_t section_rva = read32(old_header + VIRTUAL_ADDRESS);
    uint32_t raw_pointer = read32(old_header + RAW_POINTER);
    uint8_t *section = NULL;
    uint32_t size = build_section(handle, section_rva, &section);
    if (section == NULL)
    {
        return 0;
    }

    /*
     * Where the data fits, the section keeps its place and size on disk, even as the last section.
     * Where it outgrows them, it may grow as the last section, or push a .reloc section that alone
     * follows it.
     */
    uint32_t raw_size = align_up(size, pe.file_alignment);
    int last = index == pe.section_count - 1;
    int moves_relocations = 0;
    if (raw_size <= read32(old_header + RAW_SIZE) && (last || section_rva + size <= read32(next_header + VIRTUAL_ADDRESS)))
    {
        raw_size = read32(old_header + RAW_SIZE);
    }
    else if (!last)
    {
        moves_relocations = index == pe.section_count - 2 && memcmp(next_header, ".reloc\0", 8) == 0;
        if (!moves_relocations)
        {
            free(section);
            return 0;
        }
    }

    uint32_t relocation_raw = moves_relocations ? read32(next_header + RAW_SIZE) : 0;
    uint32_t old_relocation_rva = moves_relocations ? read32(next_header + VIRTUAL_ADDRESS) : 0;
    uint32_t new_relocation_rva = align_up(section_rva + size, pe.section_alignment);
    new_relocation_rva = new_relocation_rva > old_relocation_rva ? new_relocation_rva : old_relocation_rva;

    /* The new file ends where its last section's raw data ends. */
    size_t out_size = read32(file + pe.optional + 60);
    for (int i = 0; i < pe.section_count; i++)
    {
        const uint8_t *header = section_header(file, &pe, i);
        size_t end = i == index ? (size_t)raw_pointer + raw_size : (size_t)read32(header + RAW_POINTER) + read32(header + RAW_SIZE);
        if (moves_relocations && i == index + 1)
        {
            end = (size_t)raw_pointer + raw_size + relocation_raw;
        }

        out_size = end > out_size ? end : out_size;
    }

    uint8_t *out = calloc(out_size, 1);
    if (out == NULL || (moves_relocations && (size_t)read32(next_header + RAW_POINTER) + relocation_raw > handle->file_size))
    {
        free(out);
        free(section);
        return 0;
    }

    memcpy(out, file, out_size < handle->file_size ? out_size : handle->file_size);
    memset(out + raw_pointer, 0, raw_size);
    memcpy(out + raw_pointer, section, size);
    free(section);
    uint8_t *header = out + pe.sections + 40u * (uint32_t)index;
    write32(header + VIRTUAL_SIZE, size);
    write32(header + RAW_SIZE, raw_size);
    write32(out + pe.directories + RESOURCE_DIRECTORY * 8, section_rva);
    write32(out + pe.directories + RESOURCE_DIRECTORY * 8 + 4, size);
    if (moves_relocations)
    {
        memcpy(out + raw_pointer + raw_size, file + read32(next_header + RAW_POINTER), relocation_raw);
        write32(header + 40 + RAW_POINTER, raw_pointer + raw_size);
        write32(header + 40 + VIRTUAL_ADDRESS, new_relocation_rva);
        uint8_t *relocations = out + pe.directories + RELOCATION_DIRECTORY * 8;
        if (pe.directory_count > RELOCATION_DIRECTORY && read32(relocations) >= old_relocation_rva)
        {
            write32(relocations, read32(relocations) - old_relocation_rva + new_relocation_rva);
        }
    }

    uint32_t image_size = 0;
    for (int i = 0; i < pe.section_count; i++)
    {
        const uint8_t *section_entry = out + pe.sections + 40u * (uint32_t)i;
        uint32_t end = align_up(read32(section_entry + VIRTUAL_ADDRESS) + read32(section_entry + VIRTUAL_SIZE), pe.section_alignment);
        image_size = end > image_size ? end : image_size;
    }

    write32(out + pe.optional + 56, image_size);
    FILE *stream = fopen(handle->path, "wb");
    int32_t written = stream != NULL && fwrite(out, 1, out_size, stream) == out_size;
    written = stream != NULL && fclose(stream) == 0 && written;
    free(out);
    return written;
}

int32_t EndUpdateResource(void *update, int32_t discard)
{
    if (update == NULL)
    {
        return 0;
    }

    int32_t result = discard ? 1 : write_update(update);
    free_handle(update);
    return result;
}
