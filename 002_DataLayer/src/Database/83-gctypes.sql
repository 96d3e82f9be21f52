-- the seeded global constants typed 'Integer' (16, 50, 69) take the designer's type 'Number': GlobalConstantController
-- accepts Text, Number and Boolean only, so saving one of them again in AppDesign.asmx saveGlobalConstants was refused
-- ("Type provided 'Integer' is not valid.")
UPDATE frs_def_global_constants SET type = 'Number' WHERE type = 'Integer';
